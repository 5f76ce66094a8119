/*
 * Checks the licence file in a fixed order: it must exist, deserialize, name the given device and
 * expire later than now. Each failure returns false at once with its own user-facing message.
 */
using System;
using System.IO;
using gardeto.addin.Models;
using Newtonsoft.Json;

namespace gardeto.addin.Helpers
{
    /// <summary>
    /// Checks the license.lic that LicenseService downloads: valid when it names this device and
    /// its expiry is still ahead.
    /// </summary>
    public static class LicenseHelper
    {
        public static string LicenseFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SOLNORIA", "gardeto", "license.lic");

        public static bool IsLicenseValid(string deviceId, out LicenseInfo license, out string message)
        {
            license = null;
            if (!File.Exists(LicenseFilePath))
            {
                message = "No licence found on this device. Request one from the Device ID window.";
                return false;
            }
            try
            {
                // LicenseInfo maps the JSON "ValidDate" field to Expiry.
                license = JsonConvert.DeserializeObject<LicenseInfo>(File.ReadAllText(LicenseFilePath));
            }
            catch (Exception ex)
            {
                // A parse error is only logged; license stays null, and the null check below
                // reports it.
                NativeLogger.Error($"{nameof(LicenseHelper)}: unreadable licence: {ex.Message}");
            }
            if (license == null)
            {
                message = "The licence file cannot be read.";
                return false;
            }
            // A blank device id never matches. Ids are compared without regard to case.
            if (string.IsNullOrWhiteSpace(deviceId) || !string.Equals(license.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            {
                message = "The licence belongs to another device.";
                return false;
            }
            // An Unspecified DateTime is treated as local time by ToUniversalTime, so both sides
            // are compared in UTC. An expiry equal to now already counts as expired.
            if (license.Expiry.ToUniversalTime() <= DateTime.UtcNow)
            {
                message = $"The licence expired on {license.Expiry:yyyy-MM-dd}.";
                return false;
            }
            message = $"Licence valid until {license.Expiry:yyyy-MM-dd}.";
            return true;
        }
    }
}
