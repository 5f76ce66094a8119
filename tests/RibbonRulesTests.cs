/*
 * Covers the checks behind the Device ID window, Upload Logs and AI Settings. These are
 * licence-file validation, the device report, the empty-token reply, saving and loading AI
 * settings, the settings dialog's private build and validate steps, and the Azure completion
 * provider against a local endpoint. Each test opens the shared environment first, so the licence
 * and settings files live under the temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AiEndpoint;
using cakecodex.ai.Models;
using cakecodex.ai.Providers;
using cakecodex.ai.Services;
using gardeto.addin.Helpers;
using gardeto.addin.Ribbon.Forms;
using gardeto.addin.Services;
using Xunit;

namespace gardeto.addin.tests
{
    /// <summary>The rules behind the Device ID window, Upload Logs and AI Settings.</summary>
    [Collection("native")]
    public class RibbonRulesTests
    {
        [Fact]
        public void Licence_file_missing_for_another_device_or_expired_is_refused()
        {
            // Open points the data folder at a fresh temporary directory, so no licence file
            // exists yet.
            TestEnv.Open();
            string id = LicenseService.GetDeviceId();
            Assert.False(string.IsNullOrEmpty(id));
            Assert.False(LicenseHelper.IsLicenseValid(id, out _, out var message));
            Assert.StartsWith("No licence", message);
            try
            {
                // The date is 9 days ahead, so only the device id can cause the refusal.
                File.WriteAllText(LicenseHelper.LicenseFilePath, $"{{\"DeviceId\":\"other\",\"ValidDate\":\"{DateTime.UtcNow.AddDays(9):o}\",\"LicenseType\":\"PRO\"}}");
                Assert.False(LicenseHelper.IsLicenseValid(id, out _, out message));
                Assert.Contains("another device", message);
                // The id matches but the date is one day past, so only expiry can cause the
                // refusal.
                File.WriteAllText(LicenseHelper.LicenseFilePath, $"{{\"DeviceId\":\"{id}\",\"ValidDate\":\"{DateTime.UtcNow.AddDays(-1):o}\",\"LicenseType\":\"PRO\"}}");
                Assert.False(LicenseHelper.IsLicenseValid(id, out var info, out message));
                Assert.Contains("expired", message);
                // The licence is refused, but the parsed details are still returned.
                Assert.Equal(id, info.DeviceId);
                // Text that is not JSON is refused rather than thrown.
                File.WriteAllText(LicenseHelper.LicenseFilePath, "not json");
                Assert.False(LicenseHelper.IsLicenseValid(id, out _, out _));
            }
            finally
            {
                // Deleting the file matters because the unlicensed tests in the same serial
                // collection expect no licence file.
                File.Delete(LicenseHelper.LicenseFilePath);
            }
        }

        [Fact]
        public void Device_report_and_empty_token()
        {
            TestEnv.Open();
            string report = DeviceInfoHelper.BuildReport();
            // The report must include the same device id that licensing uses.
            foreach (var part in new[] { "OS:", "Display:", "App version: 1.0.0", "Device ID: " + LicenseService.GetDeviceId() })
                Assert.Contains(part, report);
            // A token of only whitespace counts as empty.
            var (ok, error) = LicenseService.RedeemTokenAsync(LicenseService.GetDeviceId(), "  ").Result;
            Assert.False(ok);
            Assert.Equal("Please enter an extension token.", error);
        }

        [Fact]
        public void Ai_settings_round_trip_and_missing_key()
        {
            TestEnv.Open();
            var cfg = new AIConfiguration { Vendor = "claude", Model = "m", OpenAiApiKey = "o", ClaudeApiKey = "c", AzureEndpoint = "http://x" };
            AIConfigService.Save(cfg);
            var back = AIConfigService.Load();
            // Every field written is read back unchanged.
            Assert.Equal(new[] { "claude", "m", "o", "c", "http://x" }, new[] { back.Vendor, back.Model, back.OpenAiApiKey, back.ClaudeApiKey, back.AzureEndpoint });
            // With vendor claude, the active key is the Claude key.
            Assert.Equal("c", back.ActiveApiKey());
            back.Vendor = "azure";
            // Azure is chosen but no Azure key has been set yet, so the factory refuses to build a
            // provider.
            Assert.Throws<InvalidOperationException>(() => CompletionProviderFactory.Create(back));
            // An Azure deployment name typed over the saved one is what gets saved.
            back.AzureApiKey = "k";
            AIConfigService.Save(back);
            // The dialog loads the saved settings. Its private combo box and build and validate
            // methods are reached by reflection.
            using (var dlg = new AISettingsDialog())
            {
                var flags = BindingFlags.NonPublic | BindingFlags.Instance;
                var model = (ComboBox)typeof(AISettingsDialog).GetField("_cmbModel", flags).GetValue(dlg);
                model.Text = "new-dep";
                // Text typed into the model box becomes the Model of the built configuration.
                Assert.Equal("new-dep", ((AIConfiguration)typeof(AISettingsDialog).GetMethod("BuildConfig", flags).Invoke(dlg, null)).Model);
                model.Text = "";
                Assert.StartsWith("Enter the Azure deployment name", (string)typeof(AISettingsDialog).GetMethod("ValidateInputs", flags).Invoke(dlg, new object[] { true }));
            }
            File.Delete(AIConfigService.SettingsPath);
            // Without a settings file, Load still returns a configuration, with Vendor left null.
            Assert.Null(AIConfigService.Load().Vendor);
        }

        [Fact]
        public void Azure_provider_against_the_local_endpoint()
        {
            // The local endpoint listens on port 5091 and is disposed at the end of the test.
            using var server = new AiEndpointServer(5091);
            var cfg = new AIConfiguration { Vendor = "azure", Model = "dep", AzureApiKey = "k", AzureEndpoint = server.Url, AzureApiVersion = "2024-10-21" };
            var provider = CompletionProviderFactory.Create(cfg);
            // The expected completion is the user prompt itself, and ListModels is expected to
            // return a single model.
            Assert.Equal("SELECT 1", provider.CompleteAsync(new CompletionRequest { SystemPrompt = "s", UserPrompt = "SELECT 1" }, CancellationToken.None).Result);
            Assert.Equal(new[] { "gpt-4o" }, provider.ListModelsAsync(1, CancellationToken.None).Result.ToArray());

            // The configuration is changed after the provider was created. The 404 that follows
            // shows the provider reads the endpoint on each call.
            cfg.AzureEndpoint = server.Url + "/wrong";
            var ex = Assert.Throws<AggregateException>(() => provider.CompleteAsync(new CompletionRequest { UserPrompt = "x" }, CancellationToken.None).Wait());
            Assert.Contains("404", ex.InnerException.Message);
            cfg.AzureEndpoint = "http://127.0.0.1:1";
            // Nothing listens on port 1. Wait wraps the failure in an AggregateException.
            Assert.Throws<AggregateException>(() => provider.CompleteAsync(new CompletionRequest { UserPrompt = "x" }, CancellationToken.None).Wait());
        }
    }
}
