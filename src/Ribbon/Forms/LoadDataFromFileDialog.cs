using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace gardeto.addin.Ribbon.Forms
{
    /// <summary>
    /// Loads a CSV, TXT or XLSX file into a table of the selected database. An .xlsx sheet is read
    /// through Excel and written to a temporary CSV first.
    /// </summary>
    public partial class LoadDataFromFileDialog : Form
    {
        public enum FileMode { Csv, Txt, Xlsx }

        /// <summary>
        /// Opens the workbook read-only through Excel, writes the used range of the named sheet (the
        /// first one when blank) to a temporary CSV and closes the workbook. The caller deletes the file.
        /// </summary>
        public static string XlsxToTempCsv(string path, string sheetName)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application
                      ?? throw new InvalidOperationException("Excel is not available.");
            Excel.Workbook wb = app.Workbooks.Open(path, false, true);
            try
            {
                var ws = (string.IsNullOrWhiteSpace(sheetName) ? wb.Worksheets[1] : wb.Worksheets[sheetName]) as Excel.Worksheet
                         ?? throw new ArgumentException($"Sheet \"{sheetName}\" not found in workbook \"{wb.Name}\".");
                object value = ws.UsedRange.Value2;
                var cells = value as object[,] ?? new object[,] { { value } };
                var csv = new StringBuilder();
                for (int r = cells.GetLowerBound(0); r <= cells.GetUpperBound(0); r++)
                {
                    var row = Enumerable.Range(cells.GetLowerBound(1), cells.GetLength(1)).Select(c => CsvField(cells[r, c]));
                    csv.Append(string.Join(",", row)).Append("\r\n");
                }
                string tempCsv = Path.Combine(Path.GetTempPath(), $"cx_xlsx_{Guid.NewGuid():N}.csv");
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
            string s = value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
            return s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }

        /// <summary>True when the file holds no line after its header row.</summary>
        public static bool FileHasNoDataRows(string path)
            => File.ReadLines(path).Where(l => !string.IsNullOrWhiteSpace(l)).Take(2).Count() < 2;
    }
}
