/*
 * Builds a plain-text, multi-line report of the OS, .NET runtime, displays, assembly version and
 * device id, one indented line per fact under a "Device report" heading.
 */
using System;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using gardeto.addin.Services;

namespace gardeto.addin.Helpers
{
    /// <summary>The device report written to the log before Upload Logs sends it.</summary>
    public static class DeviceInfoHelper
    {
        public static string BuildReport()
        {
            var sb = new StringBuilder("Device report");
            sb.AppendLine();
            sb.AppendLine($"  OS: {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "64" : "32")}-bit), .NET {Environment.Version}");
            // Listing the screens can throw; the error becomes a single Display line, so the
            // report still carries the version and device id.
            try
            {
                foreach (var screen in Screen.AllScreens)
                    sb.AppendLine($"  Display: {screen.DeviceName} {screen.Bounds.Width}x{screen.Bounds.Height}{(screen.Primary ? " (primary)" : "")}");
            }
            catch (Exception ex) { sb.AppendLine($"  Display: unavailable ({ex.Message})"); }
            sb.AppendLine($"  App version: {Assembly.GetExecutingAssembly().GetName().Version}");
            sb.AppendLine($"  Device ID: {LicenseService.GetDeviceId()}");
            return sb.ToString();
        }
    }
}
