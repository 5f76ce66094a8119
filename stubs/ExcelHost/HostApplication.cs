// Excel stand-in: the Excel.Application the add-in reaches through ExcelDnaUtil.Application.
// Workbooks are read with ExcelDataReader; Value2 is given as Excel gives it (1-based object[,],
// a scalar for one cell, dates as OLE automation numbers). Public so that `dynamic` callers bind.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ExcelDataReader;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost
{
    public class HostApplication : Excel.Application
    {
        internal readonly HostWorkbooks Books;
        public HostApplication() { Books = new HostWorkbooks(this); }
        public Excel.Workbooks Workbooks => Books;
        public Excel.Workbook ActiveWorkbook => Books.List.LastOrDefault();
    }

    public class HostWorkbooks : Excel.Workbooks
    {
        internal readonly List<HostWorkbook> List = new List<HostWorkbook>();
        private readonly HostApplication _app;
        internal HostWorkbooks(HostApplication app) { _app = app; }

        public int Count => List.Count;
        public Excel.Workbook this[object index] => index is string name
            ? List.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("No open workbook " + name)
            : List[Convert.ToInt32(index) - 1];
        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();

        public Excel.Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null)
        {
            string full = Path.GetFullPath(Filename);
            var open = List.FirstOrDefault(w => string.Equals(w.FullName, full, StringComparison.OrdinalIgnoreCase));
            if (open != null) return open;
            var wb = new HostWorkbook(this, full);
            using (var stream = File.Open(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        for (int c = 0; c < row.Length; c++)
                            row[c] = reader.GetValue(c) is DateTime d ? d.ToOADate() : reader.GetValue(c);
                        rows.Add(row);
                    }
                    wb.List.Add(new HostWorksheet(reader.Name, rows));
                } while (reader.NextResult());
            }
            List.Add(wb);
            return wb;
        }

        internal void Remove(HostWorkbook wb) => List.Remove(wb);
    }

    public class HostWorkbook : Excel.Workbook, Excel.Sheets
    {
        internal readonly List<HostWorksheet> List = new List<HostWorksheet>();
        private readonly HostWorkbooks _owner;
        internal HostWorkbook(HostWorkbooks owner, string fullName) { _owner = owner; FullName = fullName; }

        public string Name => Path.GetFileName(FullName);
        public string FullName { get; }
        public Excel.Sheets Sheets => this;
        public Excel.Sheets Worksheets => this;
        /// <summary>
        /// Gives the first sheet, whereas Excel gives the sheet active in the workbook's window,
        /// which need not be the first.
        /// </summary>
        public object ActiveSheet => List.FirstOrDefault();
        /// <summary>
        /// SaveChanges is ignored and nothing is written; the workbook is only dropped from the
        /// open list.
        /// </summary>
        public void Close(object SaveChanges = null) => _owner.Remove(this);

        public int Count => List.Count;
        public object this[object index] => index is string name
            ? List.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("No sheet " + name)
            : List[Convert.ToInt32(index) - 1];
        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    public class HostWorksheet : Excel.Worksheet
    {
        private readonly List<object[]> _rows;
        internal HostWorksheet(string name, List<object[]> rows) { Name = name; _rows = rows; }

        public string Name { get; }
        public Excel.Range Range => new HostRange(this, 1, 1, 1048576, 16384);
        /// <summary>
        /// Always starts at A1 and spans the rows read and the widest row, whereas Excel's
        /// UsedRange starts at the first used cell.
        /// </summary>
        public Excel.Range UsedRange => new HostRange(this, 1, 1, Math.Max(1, _rows.Count), Math.Max(1, _rows.Select(r => r.Length).DefaultIfEmpty(1).Max()));

        internal object Cell(int row, int col) => row <= _rows.Count && col <= _rows[row - 1].Length ? _rows[row - 1][col - 1] : null;
    }

    public class HostRange : Excel.Range
    {
        private readonly HostWorksheet _sheet;
        private readonly int _row, _col, _rows, _cols;
        internal HostRange(HostWorksheet sheet, int row, int col, int rows, int cols) { _sheet = sheet; _row = row; _col = col; _rows = rows; _cols = cols; }

        public object Value2
        {
            get
            {
                if (_rows == 1 && _cols == 1) return _sheet.Cell(_row, _col);
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { _rows, _cols }, new[] { 1, 1 });
                for (int r = 1; r <= _rows; r++)
                    for (int c = 1; c <= _cols; c++)
                        values[r, c] = _sheet.Cell(_row + r - 1, _col + c - 1);
                return values;
            }
        }

        /// <summary>An A1 address ("B2", "A1:C10", "$A$1:$C$10") within this sheet.</summary>
        public Excel.Range this[object Cell1, object Cell2 = null]
        {
            get
            {
                // Only A1 addresses are read and Cell2 is ignored, so a defined name throws
                // ArgumentException, whereas Excel resolves names and spans Cell1 to Cell2.
                var m = Regex.Match(Convert.ToString(Cell1).Replace("$", "").Trim(), @"^([A-Za-z]+)(\d+)(?::([A-Za-z]+)(\d+))?$");
                if (!m.Success) throw new ArgumentException("Invalid range address: " + Cell1);
                int c1 = ColumnNumber(m.Groups[1].Value), r1 = int.Parse(m.Groups[2].Value);
                int c2 = m.Groups[3].Success ? ColumnNumber(m.Groups[3].Value) : c1, r2 = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : r1;
                return new HostRange(_sheet, Math.Min(r1, r2), Math.Min(c1, c2), Math.Abs(r2 - r1) + 1, Math.Abs(c2 - c1) + 1);
            }
        }

        private static int ColumnNumber(string letters) => letters.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);
    }
}
