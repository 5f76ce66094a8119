/*
 * Backs an Excel-DNA ribbon: Excel calls these public methods when the ribbon loads, when it needs
 * a label, and when a button is clicked. OnLoad loads the native library and keeps the ribbon
 * handle, which the Device ID button later uses to make Excel re-read the labels. The SQL IDE and
 * Admin Console buttons first pass a licence check, then reuse one cached non-modal form each,
 * while the other dialogs are modal and disposed after closing. Each handler catches its own
 * exceptions, logs them, and shows a message box, except the licence label, which falls back to an
 * empty string.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using gardeto.addin.Ribbon.Forms;
using gardeto.addin.Interop;
using gardeto.addin.Services;
using gardeto.addin.Helpers;
using gardeto.addin.Models;

namespace gardeto.addin
{
    /// <summary>
    /// Excel reaches the ribbon through COM, so the class must be COM-visible for its callbacks to
    /// be invoked.
    /// </summary>
    [ComVisible(true)]
    public class RibbonController : ExcelRibbon
    {
        /// <summary>
        /// Stays null until OnLoad runs, which is why later uses go through the null-conditional
        /// operator.
        /// </summary>
        private IRibbonUI _ribbon;

        // Non-modal Form instances — created once, reused on subsequent clicks.
        // Calling Show() on a non-modal Form returns control to Excel immediately,
        // so the user can interact with both the form and Excel cells simultaneously.
        private Ribbon.Forms.DatabaseManagerForm _adminConsoleForm;
        private Ribbon.Forms.SqlIdeForm _sqlIdeForm;

        public void OnLoad(IRibbonUI ribbonUI)
        {
            // Runs before the handle is stored, so if loading throws, _ribbon remains null and
            // later Invalidate calls do nothing.
            NativeLoader.EnsureNativeLoaded();
            _ribbon = ribbonUI;
        }

        // === Static label ===
        public string GetVersionLabel(IRibbonControl control)
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return $"v{version.Major}.{version.Minor}.{version.Build}";
        }

        // === License days label ===
        public string GetLicenseDaysLabel(IRibbonControl control)
        {
            try
            {
                // A licence counts only when it is both reported valid and actually returned;
                // anything else falls through to "License inactive".
                if (LicenseHelper.IsLicenseValid(LicenseService.GetDeviceId(), out var license, out _) && license != null)
                {
                    // Partial days round up: 1.2 days left gives 2 and 0.3 gives 1, while a
                    // licence that expired 1.5 days ago gives -1, which the next line clamps to 0.
                    var daysRemaining = (int)Math.Ceiling((license.Expiry - DateTime.UtcNow).TotalDays);
                    if (daysRemaining < 0) daysRemaining = 0;

                    // Singular wording only for exactly one day; 0 still reads "0 days remaining".
                    return daysRemaining == 1 ? "1 day remaining" : $"{daysRemaining} days remaining";
                }

                return "License inactive";
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(GetLicenseDaysLabel)}: {ex}");
                // An empty label hides the failure on the ribbon; the details are only in the log.
                return string.Empty;
            }
        }

        // === Device ID Button ===
        public void OnDeviceId(IRibbonControl control)
        {
            try
            {
                // ShowDialog blocks until the window closes, so the label refresh below sees
                // whatever the user changed.
                using (var f = new Ribbon.Forms.DeviceIdForm())
                    f.ShowDialog();
                // A licence requested or extended in the window changes the licence label.
                _ribbon?.Invalidate();
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(OnDeviceId)}: {ex}");
                System.Windows.Forms.MessageBox.Show($"Error opening Device ID window:\n{ex.Message}",
                    "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        // === CPU Count Button ===
        public void OnGetCPUCount(IRibbonControl control)
        {
            try
            {
                // The count comes from the native library loaded in OnLoad; any exception from
                // that call is reported by the catch below.
                int cpuCount = SystemConfigurationsReference.get_logical_cpu_count();
                System.Windows.Forms.MessageBox.Show(
                    $"CPU Count: {cpuCount}",
                    "System Information",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information
                );
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(OnGetCPUCount)}: {ex}");
                System.Windows.Forms.MessageBox.Show(
                    $"Error retrieving CPU count:\n{ex.Message}",
                    "Error",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error
                );
            }
        }

        // === SQL IDE Button ===
        public void OnSqlIde(IRibbonControl control)
        {
            // Gate check
            try
            {
                // The licence check has its own try so a failing check returns before any form is
                // created, and the user sees a licence error rather than a form error.
                if (!LicenseHelper.IsLicenseValid(LicenseService.GetDeviceId(), out _, out _))
                {
                    System.Windows.Forms.MessageBox.Show("Please check the license - Contact your administrator",
                        "License Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(OnSqlIde)}: License validation failed: {ex}");
                System.Windows.Forms.MessageBox.Show($"License validation failed:\n{ex.Message}",
                    "License Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            try
            {
                // Create once, reuse on subsequent clicks.
                // Non-modal: Show() returns immediately so Excel stays fully interactive.
                if (_sqlIdeForm == null || _sqlIdeForm.IsDisposed)
                    _sqlIdeForm = new Ribbon.Forms.SqlIdeForm();

                // A form the user closed has been disposed by WinForms, which the check above
                // catches by building a new one; an open form is not shown a second time.
                if (!_sqlIdeForm.Visible)
                    _sqlIdeForm.Show();

                // Raises the form above other windows when it is already open but hidden behind
                // Excel.
                _sqlIdeForm.BringToFront();
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(OnSqlIde)}: {ex}");
                System.Windows.Forms.MessageBox.Show($"Error opening SQL IDE:\n{ex.Message}",
                    "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        // === AI Settings Button ===
        public void OnAISettings(IRibbonControl control)
        {
            try
            {
                // Modal, so Excel waits until the settings dialog closes; the using block disposes
                // it afterwards.
                using (var f = new Ribbon.Forms.AISettingsDialog())
                    f.ShowDialog();
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(OnAISettings)}: {ex}");
                System.Windows.Forms.MessageBox.Show($"Error opening AI Settings:\n{ex.Message}",
                    "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        // === Admin Console Button ===
        public void OnAdminConsole(IRibbonControl control)
        {
            try
            {
                // Same licence gate as the SQL IDE button, with the same messages.
                if (!LicenseHelper.IsLicenseValid(LicenseService.GetDeviceId(), out _, out _))
                {
                    System.Windows.Forms.MessageBox.Show("Please check the license - Contact your administrator",
                        "License Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(OnAdminConsole)}: License validation failed: {ex}");
                System.Windows.Forms.MessageBox.Show($"License validation failed:\n{ex.Message}",
                    "License Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            // Unlike the SQL IDE form, a reused admin form reloads its database list, so reopening
            // it shows the current list.
            try
            {
                // Create once, reuse on subsequent clicks.
                // Non-modal: Show() returns immediately so Excel stays fully interactive.
                if (_adminConsoleForm == null || _adminConsoleForm.IsDisposed)
                    _adminConsoleForm = new Ribbon.Forms.DatabaseManagerForm();
                else
                    _adminConsoleForm.ReloadDatabaseList();

                if (!_adminConsoleForm.Visible)
                    _adminConsoleForm.Show();

                _adminConsoleForm.BringToFront();
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(OnAdminConsole)}: {ex}");
                System.Windows.Forms.MessageBox.Show($"Error opening admin console:\n{ex.Message}",
                    "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        // === Upload Logs Button ===
        public void OnUploadLogs(IRibbonControl control)
        {
            try
            {
                // The device ID is checked before asking for consent, because the upload cannot
                // proceed without it.
                string deviceId = LicenseService.GetDeviceId();
                if (string.IsNullOrEmpty(deviceId))
                {
                    System.Windows.Forms.MessageBox.Show("Could not determine this device's ID.", "Upload Logs",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }

                // Button2 makes "No" the default, so pressing Enter does not agree to send data.
                var confirm = System.Windows.Forms.MessageBox.Show(
                    "This will send your latest log file, along with your device information " +
                    "(OS, display, app version and device token), to GardeTo support.\n\nDo you want to continue?",
                    "Upload Logs",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question,
                    System.Windows.Forms.MessageBoxDefaultButton.Button2);

                // Anything other than Yes, including closing the box, cancels without logging or
                // uploading.
                if (confirm != System.Windows.Forms.DialogResult.Yes)
                    return;

                // The device report is written to the log before the latest log file is located.
                NativeLogger.Info(DeviceInfoHelper.BuildReport());

                string logPath = NativeLogger.GetLatestLogPath();
                // Nothing is uploaded when no log file exists; this is reported as information,
                // not as an error.
                if (string.IsNullOrEmpty(logPath))
                {
                    System.Windows.Forms.MessageBox.Show("No log file was found to upload.", "Upload Logs",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }

                // The upload runs on a thread-pool task so the click handler returns at once and
                // Excel stays responsive; the outer catch covers only the steps up to starting the
                // task.
                System.Threading.Tasks.Task.Run(async () =>
                {
                    // On failure the message includes the local log path so the user can send the
                    // file by hand.
                    var (success, message) = await LicenseService.UploadLogAsync(deviceId, logPath);

                    if (success)
                        System.Windows.Forms.MessageBox.Show("Log file uploaded to GardeTo support successfully.",
                            "Upload Logs", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    else
                        System.Windows.Forms.MessageBox.Show(
                            $"Upload failed:\n{message}\n\nPlease email the log at:\n{logPath}\nto support@vendor.example",
                            "Upload Logs", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                });
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"{nameof(OnUploadLogs)}: {ex}");
                System.Windows.Forms.MessageBox.Show($"Error uploading logs:\n{ex.Message}",
                    "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
    }
}
