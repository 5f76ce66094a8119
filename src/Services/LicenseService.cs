/*
 * Identifies the machine and talks to a remote licensing service over HTTPS. A device id is made
 * by hashing the machine GUID from the registry, or the BIOS serial and processor id from WMI when
 * that GUID is missing, and a copy is kept in a per-user registry value as a fallback. The id keys
 * the license request, log upload and token redemption calls. Both the request and the redemption
 * finish by downloading the license body and writing it to license.lic under the local application
 * data folder. Purchase is two calls in order: CreateCheckoutAsync yields a checkout URL and
 * session id, then PollForPaymentTokenAsync waits for the server to issue a token for that
 * session.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using System.Management;
using Microsoft.Win32;
using System.IO;
using Newtonsoft.Json.Linq;

namespace gardeto.addin.Services
{
    /// <summary>
    /// Every member is static, so the class holds no instance state; what persists is the registry
    /// copy of the device id, the license file on disk, and the process-wide protocol setting each
    /// network method assigns.
    /// </summary>
    public class LicenseService
    {
        /// <summary>
        /// Added to the current UTC time to form the requested license's ValidDate;
        /// RequestLicenseAsync also uses it as its HTTP timeout, giving 30 seconds.
        /// </summary>
        private const double number_of_trial_days = 30;
        /// <summary>
        /// Used only for the POST; the GET requests that download a license build the per-device
        /// address from a literal instead.
        /// </summary>
        public const string LicenseApiUrl = "https://license.service.example/api/license";
        public const string LogsApiUrl = "https://license.service.example/api/logs";
        public const string TokenRedeemApiUrl = "https://license.service.example/api/Token/redeem";
        public const string PaymentCheckoutUrl = "https://license.service.example/api/Payment/checkout";
        public const string PaymentTokenUrl = "https://license.service.example/api/Payment/token";

        /// <summary>
        /// Prefers a freshly computed id and refreshes the stored copy with it, so if both registry
        /// and WMI lookups later yield nothing, the last good id is still returned; the result is
        /// empty only when computation gives nothing and no copy was ever stored.
        /// </summary>
        public static string GetDeviceId()
        {
            try
            {
                var computed = ComputeDeviceId();
                if (!string.IsNullOrWhiteSpace(computed))
                {
                    SaveStoredDeviceId(computed);
                    return computed;
                }

                return ReadStoredDeviceId();
            }
            catch (Exception ex)
            {
                // Logged, then handled exactly like the blank case above by returning the stored
                // copy.
                NativeLogger.Error($"{nameof(LicenseService)}: {ex}");
                return ReadStoredDeviceId();
            }
        }

        /// <summary>
        /// SHA-256 turns a source of any length into a fixed 64-character uppercase hex id, so the
        /// raw GUID or serial numbers are never returned.
        /// </summary>
        private static string ComputeDeviceId()
        {
            var machineGuid = ReadRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid");
            // The WMI fallback joins the two values with "|"; for example a BIOS serial "X" and
            // processor id "Y" hash the string "X|Y".
            var source = !string.IsNullOrWhiteSpace(machineGuid)
                ? machineGuid
                : string.Join("|",
                    ReadWmi("Win32_BIOS", "SerialNumber"),
                    ReadWmi("Win32_Processor", "ProcessorId"));

            if (string.IsNullOrWhiteSpace(source)) return "";

            // The hash algorithm is disposable, so the using declaration releases it when the
            // method returns.
            using var sha = SHA256.Create();
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
            return BytesToHex(bytes);
        }

        /// <summary>
        /// Stored under the current user's hive, so each Windows user keeps their own copy of the
        /// id.
        /// </summary>
        private const string DeviceIdSubKey   = @"Software\evrinor\gardeto";
        private const string DeviceIdValueName = "DeviceId";

        /// <summary>
        /// A missing key, a missing value, a non-string value or any registry error all yield an
        /// empty string rather than throwing.
        /// </summary>
        private static string ReadStoredDeviceId()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(DeviceIdSubKey);
                return key?.GetValue(DeviceIdValueName) as string ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it; every failure is swallowed so that storing the
        /// copy can never stop GetDeviceId from returning the computed id.
        /// </summary>
        private static void SaveStoredDeviceId(string id)
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(DeviceIdSubKey);
                key?.SetValue(DeviceIdValueName, id, RegistryValueKind.String);
            }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits via "X2", for example 0x0A becomes "0A", so
        /// the 32 bytes of a SHA-256 hash give 64 characters.
        /// </summary>
        private static string BytesToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Splits the path at the first backslash into hive name and subkey path, for example
        /// "HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography" into "HKEY_LOCAL_MACHINE" and
        /// "SOFTWARE\Microsoft\Cryptography". A path without a backslash makes Substring throw, and
        /// the catch turns that into an empty string.
        /// </summary>
        private static string ReadRegistry(string keyPath, string valueName)
        {
            try
            {
                var firstSep = keyPath.IndexOf('\\');
                var baseKeyName = keyPath.Substring(0, firstSep);
                var subPath = keyPath.Substring(firstSep + 1);

                // Only HKEY_LOCAL_MACHINE maps to LocalMachine; any other hive name is read from
                // CurrentUser. The 64-bit view keeps a 32-bit process from being redirected to the
                // WOW6432Node copy of the key.
                using var baseKey = RegistryKey.OpenBaseKey(
                    baseKeyName == "HKEY_LOCAL_MACHINE"
                        ? RegistryHive.LocalMachine
                        : RegistryHive.CurrentUser,
                    RegistryView.Registry64);

                using var subKey = baseKey.OpenSubKey(subPath);
                if (subKey != null)
                {
                    var value = subKey.GetValue(valueName);
                    if (value != null) return value.ToString() ?? "";
                }
                return "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns the first instance whose property is non-null; no instances, only null values,
        /// or any WMI error all give an empty string. The query text is built by interpolation from
        /// the two names the caller passes.
        /// </summary>
        private static string ReadWmi(string wmiClass, string property)
        {
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
                foreach (System.Management.ManagementObject obj in searcher.Get())
                {
                    if (obj[property] != null)
                        return obj[property].ToString() ?? "";
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Runs in two steps on one client: a POST asks the server to create a PRO license for the
        /// device, then a GET downloads it. Success is reported only after the downloaded body has
        /// been written to license.lic.
        /// </summary>
        public static async Task<(bool Success, string? Error)> RequestLicenseAsync(string deviceId)
        {
            try
            {
                // ServicePointManager is process-wide, so this assignment also affects every other
                // HTTP request made in the process.
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;

                // ValidDate is sent as an ISO 8601 round-trip string; a call made at noon UTC
                // sends noon UTC thirty days later.
                var body = JsonConvert.SerializeObject(new
                {
                    DeviceId    = deviceId,
                    ValidDate   = DateTime.UtcNow.AddDays(number_of_trial_days).ToString("o"),
                    LicenseType = "PRO"
                });

                // The single client and its 30-second timeout cover both the POST and the GET that
                // follows.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(number_of_trial_days) };
                var content = new StringContent(body, Encoding.UTF8, "application/json");

                var response = await client.PostAsync(LicenseApiUrl, content);
                var responseBody = await response.Content.ReadAsStringAsync();

                NativeLogger.Info($"[LicenseService] POST {LicenseApiUrl} → {(int)response.StatusCode}");
                NativeLogger.Info($"[LicenseService] Response body: {responseBody}");

                // On a failed POST nothing is downloaded or written, and the caller gets the
                // status code together with the raw body.
                if (!response.IsSuccessStatusCode)
                    return (false, $"Server returned {(int)response.StatusCode}: {responseBody}");

                // POST only created the license on the server. Download it now
                // so license.lic is available in LocalApplicationData.
                var licResponse = await client.GetAsync(
                    $"https://license.service.example/api/license/{deviceId}");
                var licContent = await licResponse.Content.ReadAsStringAsync();

                NativeLogger.Info($"[LicenseService] GET https://license.service.example/api/license/{deviceId} → {(int)licResponse.StatusCode}");
                NativeLogger.Info($"[LicenseService] License body: {licContent}");

                if (!licResponse.IsSuccessStatusCode)
                {
                    return (false, $"License activated but download failed ({(int)licResponse.StatusCode}): {licContent}");
                }

                // A blank body counts as a failure so that an empty license.lic is never written.
                if (string.IsNullOrWhiteSpace(licContent))
                    return (false, "License activated but server returned empty license content.");

                // CreateDirectory does nothing when the folder already exists, so repeated
                // activations are fine.
                var folder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SOLNORIA", "gardeto");
                System.IO.Directory.CreateDirectory(folder);

                var path = System.IO.Path.Combine(folder, "license.lic");
                // Overwrites any earlier license.lic with the newly downloaded content.
                System.IO.File.WriteAllText(path, licContent, Encoding.UTF8);

                NativeLogger.Info($"[LicenseService] License saved to {path}");

                return (true, null);
            }
            catch (Exception ex)
            {
                // This catch also covers file errors after the server has accepted the request, so
                // a failure here does not mean the server holds no license.
                NativeLogger.Error($"[LicenseService] RequestLicenseAsync failed: {ex}");
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Sends the log file as one multipart part named "file" with type text/plain and the
        /// file's own name. A missing or locked file makes OpenRead throw, which the catch returns
        /// as the error message.
        /// </summary>
        public static async Task<(bool Success, string? Error)> UploadLogAsync(string deviceId, string logPath)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;

                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
                using var form = new MultipartFormDataContent();

                // The stream must stay open until PostAsync has sent the form; the using
                // declaration keeps it open until the method ends.
                using var fs = File.OpenRead(logPath);
                var fileContent = new StreamContent(fs);
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain");
                form.Add(fileContent, "file", Path.GetFileName(logPath));

                // Escaping keeps an arbitrary device id in a single path segment, so a slash or
                // question mark in it cannot change the route.
                var url = "https://license.service.example/api/logs/" + Uri.EscapeDataString(deviceId);
                // ConfigureAwait(false) lets the continuations run without returning to the
                // caller's synchronization context.
                var resp = await client.PostAsync(url, form).ConfigureAwait(false);
                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                NativeLogger.Info($"[LicenseService] POST {url} → {(int)resp.StatusCode}");

                if (!resp.IsSuccessStatusCode)
                    return (false, $"Server returned {(int)resp.StatusCode}: {body}");

                return (true, null);
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"[LicenseService] UploadLogAsync failed: {ex}");
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Redeems an extension token obtained from support and
        /// extends this device's license. POST /api/Token/redeem → then downloads
        /// the updated license file from GET /api/license/{deviceId}.
        /// </summary>
        public static async System.Threading.Tasks.Task<(bool Success, string? Error)> RedeemTokenAsync(string deviceId, string userToken)
        {
            try
            {
                // A blank token is rejected before any network traffic; whitespace around a token
                // is trimmed later when the body is built.
                if (string.IsNullOrWhiteSpace(userToken))
                    return (false, "Please enter an extension token.");

                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;

                const double number_of_trial_days = 30;
                // This local constant hides the field of the same name and gives the client a
                // 30-second timeout.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(number_of_trial_days) };

                // The server only expects the token — no DeviceId in the request body.
                var body = JsonConvert.SerializeObject(new { userToken = userToken.Trim() });
                var content = new StringContent(body, Encoding.UTF8, "application/json");

                var response = await client.PostAsync(TokenRedeemApiUrl, content);
                var responseBody = await response.Content.ReadAsStringAsync();

                NativeLogger.Info($"[LicenseService] POST {TokenRedeemApiUrl} → {(int)response.StatusCode}");
                NativeLogger.Info($"[LicenseService] Redeem response: {responseBody}");

                if (!response.IsSuccessStatusCode)
                    return (false, ExtractServerMessage(responseBody) ?? $"Server returned {(int)response.StatusCode}: {responseBody}");

                // The redeemed token has extended this device's license on the server.
                // Download the updated license so the cached license.lic reflects it.
                var licResponse = await client.GetAsync(
                    $"https://license.service.example/api/license/{deviceId}");
                var licContent = await licResponse.Content.ReadAsStringAsync();

                NativeLogger.Info($"[LicenseService] GET https://license.service.example/api/license/{deviceId} → {(int)licResponse.StatusCode}");

                // Here the token has already been accepted, so the message says so and points only
                // at the download.
                if (!licResponse.IsSuccessStatusCode)
                    return (false, $"Token redeemed, but downloading the updated license failed ({(int)licResponse.StatusCode}): {ExtractServerMessage(licContent) ?? licContent}");

                if (string.IsNullOrWhiteSpace(licContent))
                    return (false, "Token redeemed, but the server returned an empty license.");

                var folder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SOLNORIA", "gardeto");
                System.IO.Directory.CreateDirectory(folder);

                var path = System.IO.Path.Combine(folder, "license.lic");
                // Replaces the cached license with the extended one, in the same folder
                // RequestLicenseAsync writes to.
                System.IO.File.WriteAllText(path, licContent, Encoding.UTF8);

                NativeLogger.Info($"[LicenseService] Extended license saved to {path}");

                return (true, null);
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"[LicenseService] RedeemTokenAsync failed: {ex}");
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Creates a payment checkout session for extending the license by a chosen
        /// number of months. POST /api/Payment/checkout with
        /// { "deviceId": ..., "months": N } → returns { checkoutUrl, sessionId }.
        /// The caller then opens CheckoutUrl in the browser and polls PollForPaymentTokenAsync.
        /// </summary>
        public static async Task<(bool Success, string? CheckoutUrl, string? SessionId, string? Error)> CreateCheckoutAsync(string deviceId, int months)
        {
            try
            {
                // Zero or negative month counts are rejected before any request is made.
                if (months <= 0)
                    return (false, null, null, "Please select a valid number of months.");

                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;

                const double timeoutSeconds = 30;
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };

                var body = JsonConvert.SerializeObject(new
                {
                    deviceId = deviceId,
                    months   = months
                });
                var content = new StringContent(body, Encoding.UTF8, "application/json");

                var response = await client.PostAsync(PaymentCheckoutUrl, content);
                var responseBody = await response.Content.ReadAsStringAsync();

                NativeLogger.Info($"[LicenseService] POST {PaymentCheckoutUrl} → {(int)response.StatusCode}");

                if (!response.IsSuccessStatusCode)
                    return (false, null, null, ExtractServerMessage(responseBody) ?? $"Server returned {(int)response.StatusCode}: {responseBody}");

                string? checkoutUrl = null;
                string? sessionId = null;
                try
                {
                    // JObject.Parse throws for non-JSON text and also for a JSON array, and both
                    // leave the two values null.
                    var json = JObject.Parse(responseBody);
                    // Several key names are accepted, and the first one present wins; for example
                    // a response of {"url":"u","id":"s"} yields checkout URL "u" and session id
                    // "s".
                    checkoutUrl = (json["checkoutUrl"] ?? json["url"] ?? json["redirectUrl"] ?? json["sessionUrl"])?.ToString();
                    sessionId = (json["sessionId"] ?? json["id"] ?? json["session"])?.ToString();
                }
                catch { /* response wasn't JSON — handled by the empty checks below */ }

                // Fall back to parsing the session id out of the checkout URL
                // when the server doesn't echo it.
                if (string.IsNullOrWhiteSpace(sessionId))
                    sessionId = ExtractSessionIdFromUrl(checkoutUrl);

                // The session id is derived before this check, but a blank URL also makes that
                // derivation return null, so the missing URL is reported first.
                if (string.IsNullOrWhiteSpace(checkoutUrl))
                    return (false, null, null, "Checkout created but the server response was missing the payment URL.");

                if (string.IsNullOrWhiteSpace(sessionId))
                    return (false, null, null, "Checkout created but the payment session id could not be determined.");

                return (true, checkoutUrl, sessionId, null);
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"[LicenseService] CreateCheckoutAsync failed: {ex}");
                return (false, null, null, ex.Message);
            }
        }

        /// <summary>
        /// Polls the server until the payment for <paramref name="sessionId"/> has been
        /// confirmed and the extension token is issued (GET /api/Payment/token).
        /// Cancellable via <paramref name="ct"/>; reports progress text periodically.
        /// </summary>
        public static async Task<(bool Success, string? Token, string? Error)> PollForPaymentTokenAsync(string sessionId, IProgress<string>? progress, CancellationToken ct)
        {
            try
            {
                // A blank session id fails at once instead of polling an address that names no
                // session.
                if (string.IsNullOrWhiteSpace(sessionId))
                    return (false, null, "Missing payment session id.");

                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;

                var url = "https://license.service.example/api/Payment/token/" + Uri.EscapeDataString(sessionId);

                // Polling stops after ten minutes; with the four-second pause between attempts
                // that is at most about 150 requests.
                var deadline = DateTime.UtcNow.AddMinutes(10);

                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

                while (DateTime.UtcNow < deadline)
                {
                    // Checked at the top of each pass so that cancellation between attempts is
                    // noticed before the next request.
                    ct.ThrowIfCancellationRequested();

                    progress?.Report("Waiting for payment to complete…");

                    try
                    {
                        // Passing the token lets cancellation abort a request that is still in
                        // flight.
                        var response = await client.GetAsync(url, ct);
                        var responseBody = await response.Content.ReadAsStringAsync();

                        // A failed status or an empty body is not an error here; the loop just
                        // waits and asks again.
                        if (response.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(responseBody))
                        {
                            string? token = null;
                            try
                            {
                                var json = JObject.Parse(responseBody);
                                // Accepts any of three key names; a body that is not a JSON
                                // object, or has none of them, counts as not ready yet.
                                token = (json["userToken"] ?? json["token"] ?? json["redeemToken"])?.ToString();
                            }
                            catch { /* not JSON */ }

                            if (!string.IsNullOrWhiteSpace(token))
                                return (true, token, null);
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { /* transient — keep polling */ }

                    // The delay also observes the token, so cancelling during the pause ends the
                    // loop at once.
                    await Task.Delay(TimeSpan.FromSeconds(4), ct);
                }

                // Reached only when the deadline passes without a token, which the caller sees as
                // an ordinary failure.
                return (false, null, "Timed out waiting for payment. If you completed payment, use the extension token from your receipt, or contact support@service.example.");
            }
            catch (OperationCanceledException)
            {
                return (false, null, "Cancelled.");
            }
            catch (Exception ex)
            {
                NativeLogger.Error($"[LicenseService] PollForPaymentTokenAsync failed: {ex}");
                return (false, null, ex.Message);
            }
        }

        /// <summary>
        /// Pulls the checkout session id (a path segment starting with "cs_", otherwise
        /// the last path segment) out of a checkout URL.
        /// </summary>
        private static string? ExtractSessionIdFromUrl(string? url)
        {
            // Blank input yields null, and so does any exception raised while the string is taken
            // apart.
            if (string.IsNullOrWhiteSpace(url)) return null;

            try
            {
                // Strip the fragment / query string first.
                var hashIndex = url.IndexOf('#');
                if (hashIndex >= 0) url = url.Substring(0, hashIndex);
                var qIndex = url.IndexOf('?');
                if (qIndex >= 0) url = url.Substring(0, qIndex);

                // Splitting on '/' while dropping empty entries gives "https:", "h", "pay", "cs_A"
                // in that example, so the scheme counts as a segment too.
                var segments = url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var segment in segments)
                {
                    // The first segment that begins with "cs_" in any letter case wins, even when
                    // it is not the last segment.
                    if (segment.StartsWith("cs_", StringComparison.OrdinalIgnoreCase))
                        return segment;
                }

                // Fall back to the last path segment.
                return segments.Length > 0 ? segments[segments.Length - 1] : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the top-level "message" field, or null when the body is blank, is not a JSON
        /// object, or has no such field; callers use null to fall back to their own text.
        /// </summary>
        private static string? ExtractServerMessage(string body)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(body)) return null;
                var json = JObject.Parse(body);
                return json["message"]?.ToString();
            }
            catch
            {
                return null;
            }
        }
    }
}
