// Replacement for the maker's AI client library (cakecodex.ai), written from the add-in's calls:
// the settings it saves and loads, and completion providers for OpenAI, Claude and Azure OpenAI
// that make the real HTTP calls. A failed call throws with the service's message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using cakecodex.ai.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace cakecodex.ai.Models
{
    public class AIConfiguration
    {
        /// <summary>"openai", "claude" or "azure".</summary>
        public string Vendor { get; set; }
        public string Model { get; set; }
        public string ApiKey { get; set; }
        public string OpenAiApiKey { get; set; }
        public string ClaudeApiKey { get; set; }
        public string AzureApiKey { get; set; }
        public string AzureEndpoint { get; set; }
        public string AzureApiVersion { get; set; }

        /// <summary>The key of the chosen vendor, else the generic ApiKey.</summary>
        public string ActiveApiKey()
        {
            string key = (Vendor ?? "openai").ToLowerInvariant() switch
            {
                "claude" => ClaudeApiKey,
                "azure" => AzureApiKey,
                _ => OpenAiApiKey,
            };
            return string.IsNullOrWhiteSpace(key) ? ApiKey : key;
        }
    }

    public class CompletionRequest
    {
        public string SystemPrompt { get; set; }
        public string UserPrompt { get; set; }
        public int MaxTokens { get; set; } = 1024;
    }
}

namespace cakecodex.ai.Services
{
    /// <summary>Settings as JSON in LocalApplicationData/SOLNORIA/gardeto/ai-settings.json.</summary>
    public static class AIConfigService
    {
        public static string SettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLNORIA", "gardeto", "ai-settings.json");

        /// <summary>Empty settings when none are saved or the file cannot be read.</summary>
        public static AIConfiguration Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                    return JsonConvert.DeserializeObject<AIConfiguration>(File.ReadAllText(SettingsPath)) ?? new AIConfiguration();
            }
            catch (Exception) { }
            return new AIConfiguration();
        }

        public static void Save(AIConfiguration config)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(config, Formatting.Indented));
        }
    }
}

namespace cakecodex.ai.Providers
{
    public interface ICompletionProvider
    {
        Task<string> CompleteAsync(CompletionRequest request, CancellationToken cancellationToken);
        /// <summary>At most <paramref name="limit"/> model names, newest first.</summary>
        Task<IEnumerable<string>> ListModelsAsync(int limit, CancellationToken cancellationToken);
    }

    public static class CompletionProviderFactory
    {
        public static ICompletionProvider Create(AIConfiguration config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            string key = config.ActiveApiKey();
            if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("No API key is configured for " + (config.Vendor ?? "openai") + ".");
            return (config.Vendor ?? "openai").ToLowerInvariant() switch
            {
                "claude" => new ClaudeProvider(config, key),
                "azure" => new AzureOpenAIProvider(config, key),
                _ => new OpenAIProvider(config, key),
            };
        }
    }

    public abstract class HttpProvider : ICompletionProvider
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        protected readonly AIConfiguration Config;
        protected readonly string Key;
        protected HttpProvider(AIConfiguration config, string key) { Config = config; Key = key; }

        public abstract Task<string> CompleteAsync(CompletionRequest request, CancellationToken cancellationToken);
        public abstract Task<IEnumerable<string>> ListModelsAsync(int limit, CancellationToken cancellationToken);
        protected abstract void Authorize(HttpRequestMessage message);

        /// <summary>Sends the request (a JSON body when given) and returns the parsed reply.</summary>
        protected async Task<JObject> SendAsync(HttpMethod method, string url, object body, CancellationToken ct)
        {
            using var message = new HttpRequestMessage(method, url);
            Authorize(message);
            if (body != null) message.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(message, ct).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            JObject json = null;
            try { json = JObject.Parse(text); } catch (JsonException) { }
            if (!response.IsSuccessStatusCode)
            {
                string detail = (string)(json?["error"]?["message"] ?? json?["error"] ?? json?["message"]) ?? text;
                throw new InvalidOperationException($"{(int)response.StatusCode} {response.ReasonPhrase}: {detail}");
            }
            return json ?? throw new InvalidOperationException("The service returned no JSON: " + text);
        }

        protected static object[] ChatMessages(CompletionRequest r) =>
            (string.IsNullOrEmpty(r.SystemPrompt) ? new object[0] : new object[] { new { role = "system", content = r.SystemPrompt } })
            .Concat(new object[] { new { role = "user", content = r.UserPrompt } }).ToArray();

        protected static string ChatContent(JObject reply) =>
            (string)reply["choices"]?[0]?["message"]?["content"] ?? throw new InvalidOperationException("The reply holds no message.");

        protected static IEnumerable<string> ModelIds(JObject reply, int limit) =>
            (reply["data"] as JArray ?? new JArray()).OrderByDescending(m => (long?)m["created"] ?? 0)
                .Select(m => (string)m["id"]).Where(id => !string.IsNullOrEmpty(id)).Take(limit > 0 ? limit : int.MaxValue).ToList();
    }

    public class OpenAIProvider : HttpProvider
    {
        public const string BaseUrl = "https://api.openai.com/v1";
        public OpenAIProvider(AIConfiguration config, string key) : base(config, key) { }
        protected override void Authorize(HttpRequestMessage m) => m.Headers.Add("Authorization", "Bearer " + Key);

        public override async Task<string> CompleteAsync(CompletionRequest request, CancellationToken ct) =>
            ChatContent(await SendAsync(HttpMethod.Post, BaseUrl + "/chat/completions",
                new { model = Config.Model, messages = ChatMessages(request) }, ct).ConfigureAwait(false));

        public override async Task<IEnumerable<string>> ListModelsAsync(int limit, CancellationToken ct) =>
            ModelIds(await SendAsync(HttpMethod.Get, BaseUrl + "/models", null, ct).ConfigureAwait(false), limit);
    }

    public class ClaudeProvider : HttpProvider
    {
        public const string BaseUrl = "https://api.anthropic.com/v1";
        public ClaudeProvider(AIConfiguration config, string key) : base(config, key) { }
        protected override void Authorize(HttpRequestMessage m)
        {
            m.Headers.Add("x-api-key", Key);
            m.Headers.Add("anthropic-version", "2023-06-01");
        }

        public override async Task<string> CompleteAsync(CompletionRequest request, CancellationToken ct)
        {
            var reply = await SendAsync(HttpMethod.Post, BaseUrl + "/messages", new
            {
                model = Config.Model,
                max_tokens = request.MaxTokens,
                system = request.SystemPrompt ?? "",
                messages = new[] { new { role = "user", content = request.UserPrompt } }
            }, ct).ConfigureAwait(false);
            return string.Concat((reply["content"] as JArray ?? new JArray()).Where(c => (string)c["type"] == "text").Select(c => (string)c["text"]));
        }

        public override async Task<IEnumerable<string>> ListModelsAsync(int limit, CancellationToken ct) =>
            ModelIds(await SendAsync(HttpMethod.Get, BaseUrl + "/models?limit=" + (limit > 0 ? limit : 20), null, ct).ConfigureAwait(false), limit);
    }

    /// <summary>Deployment chat completions at the configured endpoint and API version.</summary>
    public class AzureOpenAIProvider : HttpProvider
    {
        public AzureOpenAIProvider(AIConfiguration config, string key) : base(config, key)
        {
            if (string.IsNullOrWhiteSpace(config.AzureEndpoint)) throw new InvalidOperationException("No Azure endpoint is configured.");
        }
        protected override void Authorize(HttpRequestMessage m) => m.Headers.Add("api-key", Key);
        private string Url(string path) => Config.AzureEndpoint.TrimEnd('/') + "/openai/" + path + "?api-version=" + Uri.EscapeDataString(Config.AzureApiVersion ?? "");

        public override async Task<string> CompleteAsync(CompletionRequest request, CancellationToken ct) =>
            ChatContent(await SendAsync(HttpMethod.Post, Url("deployments/" + Uri.EscapeDataString(Config.Model ?? "") + "/chat/completions"),
                new { messages = ChatMessages(request), max_tokens = request.MaxTokens }, ct).ConfigureAwait(false));

        public override async Task<IEnumerable<string>> ListModelsAsync(int limit, CancellationToken ct) =>
            ModelIds(await SendAsync(HttpMethod.Get, Url("models"), null, ct).ConfigureAwait(false), limit);
    }
}
