// Stand-in for the Office interop assembly (Microsoft.Office.Interop.Excel): the interfaces the
// add-in calls, implemented by the Excel stand-in host over ExcelDataReader.
using System.Collections;

namespace Microsoft.Office.Interop.Excel
{
    public interface Application
    {
        Workbooks Workbooks { get; }
        Workbook ActiveWorkbook { get; }
    }

    public interface Workbooks : IEnumerable
    {
        int Count { get; }
        Workbook this[object index] { get; }
        Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null);
    }

    public interface Workbook
    {
        string Name { get; }
        string FullName { get; }
        Sheets Sheets { get; }
        Sheets Worksheets { get; }
        object ActiveSheet { get; }
        void Close(object SaveChanges = null);
    }

    public interface Sheets : IEnumerable
    {
        int Count { get; }
        object this[object index] { get; }
    }

    public interface Worksheet
    {
        string Name { get; }
        /// <summary>The sheet's cells; index it with an address: Range["A1:C3"].</summary>
        Range Range { get; }
        Range UsedRange { get; }
    }

    public interface Range
    {
        /// <summary>1-based object[,] for several cells, the value itself for one cell.</summary>
        object Value2 { get; }
        Range this[object Cell1, object Cell2 = null] { get; }
    }
}
