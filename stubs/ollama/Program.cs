// Stand-in for the Ollama model server (https://ollama.com), the local model runtime MileVan's Ollama
// provider, lane source and setup client talk to. It speaks the part of Ollama's HTTP API they call
// (/api/version, /api/tags, /api/show, /api/pull, /api/chat, and the OpenAI-style /v1/models and
// /v1/chat/completions) and listens on loopback only. It runs no model: StubModel computes each answer
// from the request. See README "Stand-ins".
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Ollama.Stub;

var listen = Environment.GetEnvironmentVariable("OLLAMA_STUB_LISTEN") ?? "http://127.0.0.1:11434";
var models = new List<string>();
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--listen") listen = args[i + 1];
    if (args[i] == "--model") models.Add(args[i + 1]);
}
// Ollama can listen on any address set in OLLAMA_HOST; this stub exits with code 2 unless the
// address is loopback.
if (!Uri.TryCreate(listen, UriKind.Absolute, out var address) || !address.IsLoopback)
{
    Console.Error.WriteLine($"--listen must be a loopback http address, not '{listen}'.");
    return 2;
}

var app = StubServer.Build(address, models.Count > 0 ? models : ["stub-model:latest"]);
Console.WriteLine($"Ollama stand-in listening on {address}");
await app.RunAsync();
return 0;

namespace Ollama.Stub
{
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Logging;

    /// <summary>The routes of the stand-in, over one <see cref="ModelStore"/>.</summary>
    public static class StubServer
    {
        /// <summary>The app listening at <paramref name="address"/> with <paramref name="models"/> installed.</summary>
        public static WebApplication Build(Uri address, IEnumerable<string> models)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(address.GetLeftPart(UriPartial.Authority));
            var app = builder.Build();
            var store = new ModelStore(models);

            app.MapGet("/", () => "Ollama is running");
            app.MapGet("/api/version", () => Results.Json(new { version = "0.0.0-stand-in" }));
            app.MapGet("/api/tags", () => Results.Json(new { models = store.All().Select(m => m.ToTag()) }));
            app.MapPost("/api/show", async (HttpRequest request) =>
            {
                var body = await ReadAsync(request);
                var name = (string?)body["model"] ?? (string?)body["name"] ?? "";
                // Every installed model reports the same fixed details and the completion and
                // tools capabilities, whereas Ollama reads these from the model itself.
                return store.Find(name) is { } model
                    ? Results.Json(new
                    {
                        modelfile = $"FROM {model.Name}",
                        details = new { format = "gguf", family = model.Family, parameter_size = "0B", quantization_level = "none" },
                        model_info = new Dictionary<string, object> { ["general.architecture"] = model.Family },
                        capabilities = new[] { "completion", "tools" },
                    })
                    : NotFound(name);
            });
            app.MapPost("/api/pull", async (HttpRequest request, HttpResponse response) =>
            {
                var body = await ReadAsync(request);
                var name = ModelStore.Normalize((string?)body["model"] ?? (string?)body["name"] ?? "");
                var stream = (bool?)body["stream"] ?? true;
                // Any name is accepted and nothing is downloaded: the entry is built from the name
                // and the progress lines are made up, whereas Ollama fails for a name its registry
                // lacks.
                var pulled = ModelEntry.For(name);
                response.ContentType = stream ? "application/x-ndjson" : "application/json";
                if (stream)
                {
                    var size = pulled.Size;
                    await WriteLineAsync(response, new JsonObject { ["status"] = "pulling manifest" });
                    for (long done = 0; done <= size; done += size / 4)
                        await WriteLineAsync(response, new JsonObject { ["status"] = $"pulling {pulled.Digest[7..19]}", ["digest"] = pulled.Digest, ["total"] = size, ["completed"] = done });
                    await WriteLineAsync(response, new JsonObject { ["status"] = "verifying sha256 digest" });
                    await WriteLineAsync(response, new JsonObject { ["status"] = "writing manifest" });
                }
                store.Add(pulled);
                await WriteLineAsync(response, new JsonObject { ["status"] = "success" });
            });
            app.MapPost("/api/chat", async (HttpRequest request, HttpResponse response) =>
            {
                var body = await ReadAsync(request);
                var name = (string?)body["model"] ?? "";
                if (store.Find(name) is not { } model) return NotFound(name);
                var answer = StubModel.Answer(body["messages"] as JsonArray ?? [], body["tools"] as JsonArray ?? []);
                var message = new JsonObject { ["role"] = "assistant", ["content"] = answer.Text ?? "" };
                if (answer.ToolName is not null)
                    message["tool_calls"] = new JsonArray(new JsonObject { ["function"] = new JsonObject { ["name"] = answer.ToolName, ["arguments"] = answer.Arguments } });
                var reply = new JsonObject
                {
                    ["model"] = model.Name,
                    ["created_at"] = DateTime.UtcNow.ToString("O"),
                    ["message"] = message,
                    ["done"] = true,
                    ["done_reason"] = "stop",
                    ["prompt_eval_count"] = answer.PromptTokens,
                    ["eval_count"] = answer.OutputTokens,
                };
                // A streamed reply is a single line with done true here, whereas Ollama sends the
                // message in many chunks before a final done line.
                response.ContentType = (bool?)body["stream"] ?? true ? "application/x-ndjson" : "application/json";
                await WriteLineAsync(response, reply);
                return Results.Empty;
            });
            app.MapGet("/v1/models", () => Results.Json(new
            {
                @object = "list",
                data = store.All().Select(m => new { id = m.Name, @object = "model", created = m.Created.ToUnixTimeSeconds(), owned_by = "library" }),
            }));
            app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
            {
                var body = await ReadAsync(request);
                var name = (string?)body["model"] ?? "";
                if (store.Find(name) is not { } model) return NotFound(name);
                var answer = StubModel.Answer(body["messages"] as JsonArray ?? [], body["tools"] as JsonArray ?? []);
                var message = new JsonObject { ["role"] = "assistant", ["content"] = answer.Text };
                if (answer.ToolName is not null)
                {
                    message["tool_calls"] = new JsonArray(new JsonObject
                    {
                        ["id"] = "call_" + Guid.NewGuid().ToString("N")[..12],
                        ["type"] = "function",
                        ["function"] = new JsonObject { ["name"] = answer.ToolName, ["arguments"] = answer.Arguments!.ToJsonString() },
                    });
                }
                // The request's stream flag is ignored and the answer is always one JSON body,
                // whereas Ollama's OpenAI-style endpoint sends server-sent events when asked to
                // stream.
                return Results.Json(new JsonObject
                {
                    ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N")[..12],
                    ["object"] = "chat.completion",
                    ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    ["model"] = model.Name,
                    ["choices"] = new JsonArray(new JsonObject
                    {
                        ["index"] = 0,
                        ["message"] = message,
                        ["finish_reason"] = answer.ToolName is null ? "stop" : "tool_calls",
                    }),
                    ["usage"] = new JsonObject
                    {
                        ["prompt_tokens"] = answer.PromptTokens,
                        ["completion_tokens"] = answer.OutputTokens,
                        ["total_tokens"] = answer.PromptTokens + answer.OutputTokens,
                    },
                });
            });
            return app;
        }

        private static async Task<JsonObject> ReadAsync(HttpRequest request) =>
            await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();

        private static IResult NotFound(string name) =>
            Results.Json(new { error = $"model \"{name}\" not found, try pulling it first" }, statusCode: 404);

        private static async Task WriteLineAsync(HttpResponse response, JsonNode line)
        {
            await response.WriteAsync(line.ToJsonString() + "\n");
            await response.Body.FlushAsync();
        }
    }

    /// <summary>The installed models; a pull adds one.</summary>
    public sealed class ModelStore(IEnumerable<string> names)
    {
        private readonly List<ModelEntry> _models = [.. names.Select(n => ModelEntry.For(Normalize(n)))];

        /// <summary>A name with ":latest" added when it has no tag.</summary>
        public static string Normalize(string name) => name.Contains(':') ? name : name + ":latest";

        /// <summary>Every installed model.</summary>
        public IReadOnlyList<ModelEntry> All() { lock (_models) return [.. _models]; }

        /// <summary>The installed model of that name (":latest" implied), or null.</summary>
        public ModelEntry? Find(string name) { lock (_models) return _models.FirstOrDefault(m => m.Name == Normalize(name)); }

        /// <summary>Installs a model, replacing one of the same name.</summary>
        public void Add(ModelEntry model) { lock (_models) { _models.RemoveAll(m => m.Name == model.Name); _models.Add(model); } }
    }

    /// <summary>An installed model; its digest and size are derived from its name.</summary>
    public sealed record ModelEntry(string Name, string Digest, long Size, DateTimeOffset Created)
    {
        /// <summary>The family, the name before its tag.</summary>
        public string Family => Name.Split(':')[0];

        /// <summary>The entry for <paramref name="name"/>.</summary>
        public static ModelEntry For(string name)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(name));
            // The digest hashes the name rather than a manifest as in Ollama, so a name always
            // gets the same digest and size, and Created is the time the entry is made.
            return new ModelEntry(name, "sha256:" + Convert.ToHexStringLower(hash), 1_000_000 + BitConverter.ToUInt16(hash, 0) * 100L, DateTimeOffset.UtcNow);
        }

        /// <summary>The /api/tags form.</summary>
        public object ToTag() => new
        {
            name = Name,
            model = Name,
            modified_at = Created.ToString("O"),
            size = Size,
            digest = Digest,
            details = new { format = "gguf", family = Family, parameter_size = "0B", quantization_level = "none" },
        };
    }
}
