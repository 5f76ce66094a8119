// Stand-in for Excel-DNA's ExcelDna.Integration, ExcelDna.Integration.CustomUI and
// ExcelDna.IntelliSense, which cannot be had here. Only the members the add-in uses; the Excel
// stand-in host (stubs/ExcelHost) fills ExcelDnaUtil and calls the add-in as Excel would.
using System;

namespace ExcelDna.Integration
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public bool IsThreadSafe { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class ExcelArgumentAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    public enum ExcelError
    {
        ExcelErrorNull = 0,
        ExcelErrorDiv0 = 7,
        ExcelErrorValue = 15,
        ExcelErrorRef = 23,
        ExcelErrorName = 29,
        ExcelErrorNum = 36,
        ExcelErrorNA = 42,
    }

    /// <summary>An empty cell in a range argument.</summary>
    public sealed class ExcelEmpty
    {
        public static readonly ExcelEmpty Value = new ExcelEmpty();
        private ExcelEmpty() { }
    }

    /// <summary>An omitted argument of type object.</summary>
    public sealed class ExcelMissing
    {
        public static readonly ExcelMissing Value = new ExcelMissing();
        private ExcelMissing() { }
    }

    /// <summary>Set by the host that loads the add-in.</summary>
    public static class ExcelDnaUtil
    {
        public static string XllPath { get; set; }
        public static IntPtr WindowHandle { get; set; }
        public static object Application { get; set; }
    }
}

namespace ExcelDna.Integration.CustomUI
{
    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string controlId);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        string Tag { get; }
    }

    /// <summary>Base of a ribbon handler; the host reads the CustomUI from the .dna file.</summary>
    public abstract class ExcelRibbon
    {
    }
}

namespace ExcelDna.IntelliSense
{
    /// <summary>In-sheet argument tips need Excel's window; here there is nothing to install.</summary>
    public static class IntelliSenseServer
    {
        public static void Install() { }
        public static void Uninstall() { }
    }
}
