/*
 * Appends timestamped, level-tagged lines to a per-day log file under local application data,
 * guarded by one lock. The static constructor creates the folder, deletes logs past the retention
 * window and fixes the file name. If it fails, the path stays null and every write becomes a
 * no-op. Writes roll an oversized file aside before appending and swallow all errors.
 */
using System;
using System.IO;
using System.Linq;

namespace gardeto.addin;

/// <summary>
/// Thread-safe file logger for the add-in.
/// Writes to %LocalAppData%\MNC\gardeto\logs\addin-yyyyMMdd.log
/// </summary>
internal static class NativeLogger
{
    private static readonly object _lock = new();
    private static readonly string _logFile;
    /// <summary>
    /// Rollover threshold is 10 × 1024 × 1024 = 10,485,760 bytes.
    /// </summary>
    private const long MaxFileSizeBytes = 10 * 1024 * 1024;   // 10 MB
    private const int KeepLogDays = 30;
    static NativeLogger()
    {
        try
        {
            string logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SOLNORIA", "gardeto", "logs");
            Directory.CreateDirectory(logDir);
            PurgeOldLogs(logDir);
            // The date is taken once, so a session running past midnight keeps writing to the
            // first day's file.
            _logFile = Path.Combine(logDir, $"addin-{DateTime.Now:yyyyMMdd}.log");
        }
        catch (Exception ex)
        {
            // With _logFile still null, this Error call returns inside Write without recording
            // anything.
            Error("Failed to initialize logging", ex);
        }
    }

    internal static string? LogFilePath => _logFile;
    internal static string? GetLatestLogPath()
    {
        try
        {
            if (_logFile is null) return null;
            string dir = Path.GetDirectoryName(_logFile)!;
            // Picks the newest file by last write time, which can be a rolled-over file rather
            // than the current one.
            return Directory.GetFiles(dir, "addin-*.log")
                            .OrderByDescending(File.GetLastWriteTime)
                            .FirstOrDefault();
        }
        catch { return null; }
    }
    public static void Info(string message) => Write("INFO ", message);
    public static void Warn(string message) => Write("WARN ", message);
    public static void Error(string message, Exception? ex = null)
        => Write("ERROR", ex is null ? message : $"{message}\n{ex}");

    private static void Write(string level, string message)
    {
        if (_logFile is null) return;
        try
        {
            // The size check, rename and append share one lock so two threads cannot both roll the
            // file; an oversized addin-yyyyMMdd.log becomes addin-yyyyMMdd-HHmmss.log.
            lock (_lock)
            {
                // Roll over if file too large
                if (File.Exists(_logFile) && new FileInfo(_logFile).Length > MaxFileSizeBytes)
                    File.Move(_logFile, _logFile.Replace(".log", $"-{DateTime.Now:HHmmss}.log"));

                File.AppendAllText(_logFile,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}",
                    System.Text.Encoding.UTF8);
            }
        }
        catch { /* never throw from logger */ }
    }
    private static void PurgeOldLogs(string logDir)
    {
        try
        {
            // With 30 days kept, a file last written 31 days ago is deleted, while one written 29
            // days ago stays.
            DateTime cutoff = DateTime.Now.AddDays(-KeepLogDays);
            foreach (string file in Directory.GetFiles(logDir, "addin-*.log"))
            {
                if (File.GetLastWriteTime(file) < cutoff)
                    File.Delete(file);
            }
        }
        catch { /* purge is best-effort */ }
    }
}
