// AI endpoint stand-in: a local HTTP server answering the Azure OpenAI routes the add-in calls,
// so the real provider code runs here. Chat completions reply with the request's user prompt;
// /openai/models lists two models. A request without an api-key header gets 401.
// Usage: AiEndpoint.exe [port]   (then set the Azure endpoint to http://127.0.0.1:port)
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AiEndpoint
{
    public class AiEndpointServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public string Url { get; }

        public AiEndpointServer(int port)
        {
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        public static void Main(string[] args)
        {
            using var server = new AiEndpointServer(args.Length > 0 ? int.Parse(args[0]) : 5089);
            Console.WriteLine("AI endpoint stand-in at " + server.Url + " (Enter stops it)");
            Console.ReadLine();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                try { Answer(context); } catch (Exception) { }
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            object reply;
            int status = 200;
            // Only the api-key header is accepted here; the Azure OpenAI service also takes an
            // Authorization bearer token, which this stub answers with 401.
            if (string.IsNullOrEmpty(context.Request.Headers["api-key"]))
            {
                status = 401;
                reply = new { error = new { code = "401", message = "Access denied due to missing api-key." } };
            }
            else if (path == "/openai/models")
            {
                reply = new { data = new[] { new { id = "gpt-4o", created = 2 }, new { id = "gpt-4o-mini", created = 1 } } };
            }
            else if (path.StartsWith("/openai/deployments/") && path.EndsWith("/chat/completions") && context.Request.HttpMethod == "POST")
            {
                var body = JObject.Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                var user = body["messages"]?.LastOrDefault(m => (string)m["role"] == "user")?["content"];
                // Echoes the last user message only, without the id, model, finish_reason and
                // usage fields that real chat completion responses carry.
                reply = new { choices = new[] { new { index = 0, message = new { role = "assistant", content = (string)user ?? "" } } } };
            }
            else
            {
                status = 404;
                reply = new { error = new { code = "404", message = "Resource not found" } };
            }
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
