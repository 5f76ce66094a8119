/*
 * Loads the native core library once per process from the add-in's own folder. It first points the
 * DLL search path at that folder and moves the working directory to a per-user folder under local
 * application data. It then loads the library by absolute path. If the load fails, it test-loads a
 * fixed list of runtime and bundled dependencies, logs each result and shows one message box
 * listing them. Errors are logged and shown rather than thrown, and only a successful load stops
 * later calls from retrying.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using ExcelDna.Integration;

namespace gardeto.addin;

public static class NativeLoader
{
    // ── Kernel32 P/Invoke ────────────────────────────────────────────────────

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetDllDirectory(string lpPathName);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetCurrentDirectory(string lpPathName);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LoadLibrary(string lpFileName);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeLibrary(IntPtr hModule);

    private const string CoreDll = "gardeto.core.dll";
    /// <summary>
    /// Set only after a successful load; every failure path leaves it false, so the next call tries
    /// again.
    /// </summary>
    private static bool _initialized;

    /// <summary>
    /// Eagerly loads the native DLL exactly once.
    /// </summary>
    public static void EnsureNativeLoaded()
    {
        if (_initialized) return;
        try
        {
            // ── 1. Lock the Windows DLL search path to the add-in directory ────
            string xllPath = ExcelDnaUtil.XllPath;
            // Falls back to the application base directory when Excel-DNA reports no XLL path.
            if (string.IsNullOrWhiteSpace(xllPath))
                xllPath = AppDomain.CurrentDomain.BaseDirectory;

            // GetDirectoryName yields null for a root path, which the blank check below turns into
            // an exception.
            string xllDir = Path.GetDirectoryName(xllPath)!;
            if (string.IsNullOrWhiteSpace(xllDir))
                throw new InvalidOperationException(
                    $"Could not determine add-in directory. XllPath='{xllPath}'");

            // Adds the add-in folder to the search order used by LoadLibrary, so the core
            // library's own dependencies resolve from there; the return value is not checked.
            SetDllDirectory(xllDir);
            NativeLogger.Info($"NativeLoader: add-in directory set to {xllDir}");

            // ── 2. Set the process working directory to a writable per-user folder ───
            string workDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SOLNORIA", "gardeto", "native-work");

            NativeLogger.Info($"NativeLoader: setting working directory to {workDir}");
            Directory.CreateDirectory(workDir);
            // From here on, relative paths used anywhere in the process resolve against this
            // folder; CreateDirectory above does nothing when the folder already exists.
            SetCurrentDirectory(workDir);
            NativeLogger.Info($"NativeLoader: working directory set to {workDir}");

            // ── 3. Build the absolute path to gardeto.core.dll ───────────────────
            string corePath = Path.Combine(xllDir, CoreDll);
            NativeLogger.Info($"NativeLoader: loading core DLL from {corePath}");

            // Checked up front so a missing file gives a readable message; the exception is caught
            // at the bottom and shown.
            if (!File.Exists(corePath))
                throw new FileNotFoundException(
                    $"The native library '{CoreDll}' was not found in the add-in folder.\n\n" +
                    $"Expected location:\n  {corePath}\n\n" +
                    $"Please reinstall the add-in or contact your administrator.",
                    corePath);

            // ── 4. LoadLibrary — absolute path locks it against hijacking ────────
            IntPtr hModule = LoadLibrary(corePath);
            // Read immediately after LoadLibrary, before the logging call can replace the thread's
            // last error; this works because the import declares SetLastError.
            int    win32   = Marshal.GetLastWin32Error();

            NativeLogger.Info(
                $"{nameof(NativeLoader)}: LoadLibrary result = {(hModule != IntPtr.Zero ? "SUCCESS" : "FAILED")}, handle = {hModule}, Win32 error = {win32}");

            if (hModule == IntPtr.Zero)
            {
                NativeLogger.Error($"{nameof(NativeLoader)}: Failed to load '{CoreDll}' (Win32 error {win32})");

                // ── Probe each dependency so the user sees exactly which DLL is missing ──
                var dependencies = new[]
                {
                    "vcruntime140.dll",
                    "vcruntime140_1.dll",
                    "msvcp140.dll",
                    "msvcp140_1.dll",
                    "msvcp140_2.dll",
                    "duckdb.dll",        // bundled — must be in xllDir
                    "libmysql.dll",      // bundled
                    "solnoria.core.data.dll",           // bundled
                };

                var sb = new StringBuilder();
                sb.AppendLine($"Dependency probe (SetDllDirectory='{xllDir}'):");

                foreach (var dep in dependencies)
                {
                    // Try loading from xllDir first, then fall back to bare name (System32 path)
                    string localPath  = Path.Combine(xllDir, dep);
                    bool   inAddinDir = File.Exists(localPath);
                    // Each dependency is test-loaded on its own: by full path when it sits in the
                    // add-in folder, otherwise by bare name through the normal search order.
                    IntPtr dh         = LoadLibrary(inAddinDir ? localPath : dep);
                    int    err        = Marshal.GetLastWin32Error();

                    if (dh != IntPtr.Zero)
                    {
                        // Freed at once, since the probe only checks that the library can be
                        // loaded.
                        FreeLibrary(dh);
                        string where = inAddinDir ? "(in addin folder)" : "(found via PATH/System32)";
                        sb.AppendLine($"  [OK  ] {dep} {where}");
                        NativeLogger.Info($"{nameof(NativeLoader)}: probe [OK  ] {dep} {where}");
                    }
                    else
                    {
                        string where = inAddinDir ? "(in addin folder)" : "(NOT in addin folder)";
                        sb.AppendLine($"  [FAIL] {dep} {where} — Win32 error {err}");
                        NativeLogger.Error($"{nameof(NativeLoader)}: probe [FAIL] {dep} {where} — Win32 error {err}");
                    }
                }

                // The box blocks the loading call until the user dismisses it.
                MessageBox.Show(
                    $"Failed to load '{CoreDll}' (Win32 error {win32}).\n\n" +
                    sb.ToString() +
                    $"\nPlease install the Visual C++ 2015-2022 Redistributable (x64)\n" +
                    $"and ensure all DLLs are present in the add-in folder.\n\n"+
                    $"Add-in folder: {xllDir}\n" +
                    $"Log: {NativeLogger.LogFilePath}",
                    "GardeTo — Failed to Load Native Libraries",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);

                // Returns with _initialized still false, so EnsureNativeLoaded remains a retry
                // point.
                return;
            }

            _initialized = true;
        }
        catch (Exception ex)
        {
            // Nothing is rethrown, so callers continue after a failure and must cope with the
            // library being absent.
            NativeLogger.Error($"{nameof(NativeLoader)}: {ex.Message}", ex);
            MessageBox.Show(
                ex.Message,
                "GardeTo — Failed to Load Native Libraries",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
