/*
 * Talks to an Ollama server's native routes for setup work: endpoint and model-name normalization,
 * an inventory of models with their capabilities, a streamed pull, a one-line test chat and a
 * tool-call probe pinned to one digest. Every network method first passes the endpoint through
 * ValidateEndpoint and then calls Client(), which uses the factory's "Ollama" client when a
 * factory was given and otherwise one shared client with no timeout. ConfigureHttpClient registers
 * that named client without a timeout as well, and OllamaProvider asks its factory for the same
 * name.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;

namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>Reads and sets up an Ollama server through its native API: /api/version, /api/tags,
/// /api/show, /api/pull and /api/chat.</summary>
public sealed class OllamaSetupClient(IHttpClientFactory? httpClientFactory = null)
{
    /// <summary>
    /// Shared by every instance built without a factory; with no timeout a long pull can finish,
    /// and only the token stops a request.
    /// </summary>
    private static readonly HttpClient Shared = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>The endpoint as an absolute http(s) root without a trailing slash or /v1; anything else throws <see cref="ArgumentException"/>.</summary>
    public static string ValidateEndpoint(string endpoint)
    {
        // Only absolute http or https addresses without user info, query or fragment pass; a null
        // or blank value fails TryCreate and throws as well.
        if (!Uri.TryCreate(endpoint?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")
            || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new ArgumentException("The Ollama address must be an http or https URL such as http://127.0.0.1:11434.", nameof(endpoint));
        var path = uri.AbsolutePath.TrimEnd('/');
        if (path.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) path = path[..^3];
        return uri.GetLeftPart(UriPartial.Authority) + path;
    }

    /// <summary>The model name trimmed, with ":latest" added when it names no tag; a blank or spaced name throws.</summary>
    public static string NormalizeModel(string model)
    {
        // Case is kept here, unlike ModelKey: "qwen3" becomes "qwen3:latest", "qwen3:8b" stays as
        // it is, and a name with an inner space throws.
        var name = model?.Trim() ?? "";
        if (name.Length == 0 || name.Any(char.IsWhiteSpace))
            throw new ArgumentException("Enter an Ollama model name such as qwen3:8b.", nameof(model));
        return name.Contains(':') ? name : name + ":latest";
    }

    /// <summary>The server's version and models, each with its capabilities from /api/show.</summary>
    public async Task<OllamaInventory> InventoryAsync(string endpoint, CancellationToken ct = default)
    {
        endpoint = ValidateEndpoint(endpoint);
        var http = Client();
        // GetFromJsonAsync throws on a non-success status, so a failing server fails the whole
        // inventory.
        var version = await http.GetFromJsonAsync<JsonObject>(endpoint + "/api/version", ct).ConfigureAwait(false);
        var tags = await http.GetFromJsonAsync<JsonObject>(endpoint + "/api/tags", ct).ConfigureAwait(false);
        var models = new List<OllamaInstalledModel>();
        foreach (var tag in tags?["models"] as JsonArray ?? [])
        {
            // Falls back to the "model" field when "name" is missing; entries with neither are
            // skipped.
            var name = (string?)tag?["name"] ?? (string?)tag?["model"];
            if (string.IsNullOrWhiteSpace(name)) continue;
            // One /api/show request per listed model; EnsureSuccessStatusCode makes a single
            // failing model fail the whole inventory.
            using var response = await http.PostAsJsonAsync(endpoint + "/api/show", new { model = name }, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var show = await response.Content.ReadFromJsonAsync<JsonObject>(ct).ConfigureAwait(false);
            // A missing digest becomes "" and a missing size 0; an entry carrying remote_host is
            // marked as not on device.
            models.Add(new OllamaInstalledModel(name, (string?)tag!["digest"] ?? "", (long?)tag["size"] ?? 0)
            {
                Capabilities = (show?["capabilities"] as JsonArray ?? []).Select(c => (string?)c).OfType<string>().ToArray(),
                IsOnDevice = tag["remote_host"] is null,
            });
        }

        return new OllamaInventory(endpoint, (string?)version?["version"] ?? "", models);
    }

    /// <summary>Pulls <paramref name="model"/>, yielding each line of the server's streamed progress; an error line throws.</summary>
    public async IAsyncEnumerable<OllamaPullProgress> PullAsync(string endpoint, string model, [EnumeratorCancellation] CancellationToken ct = default)
    {
        endpoint = ValidateEndpoint(endpoint);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint + "/api/pull")
        {
            Content = JsonContent.Create(new { model = NormalizeModel(model), stream = true }),
        };
        // ResponseHeadersRead returns once the headers arrive, so progress lines are yielded as
        // the server writes them instead of after the download.
        using var response = await Client().SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false));
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            // Each non-blank line is one JSON object; an "error" field throws after earlier lines
            // were already yielded, so a consumer can see progress and then the failure.
            if (string.IsNullOrWhiteSpace(line)) continue;
            var node = JsonNode.Parse(line);
            if ((string?)node?["error"] is { } error)
                throw new InvalidOperationException("Ollama could not pull the model: " + error);
            // A missing total or completed stays null, and Percent is then null as well.
            yield return new OllamaPullProgress(
                (string?)node?["status"] ?? "",
                (string?)node?["digest"],
                (long?)node?["total"],
                (long?)node?["completed"]);
        }
    }

    /// <summary>Sends the model a one-line chat and reports whether it answered.</summary>
    public async Task<OllamaModelTest> TestAsync(string endpoint, string model, CancellationToken ct = default)
    {
        endpoint = ValidateEndpoint(endpoint);
        try
        {
            // The model is sent as given, not normalized; only HttpRequestException becomes a
            // failed result, while cancellation and JSON errors propagate.
            using var response = await Client().PostAsJsonAsync(endpoint + "/api/chat", new
            {
                model,
                stream = false,
                messages = new[] { new { role = "user", content = "Reply with the word ready." } },
            }, ct).ConfigureAwait(false);
            // A non-success status fails with its code in the message, and an answer with blank
            // content fails too.
            if (!response.IsSuccessStatusCode)
                return new OllamaModelTest(model, false, $"{model} did not answer ({(int)response.StatusCode}).");
            var answer = await response.Content.ReadFromJsonAsync<JsonObject>(ct).ConfigureAwait(false);
            var text = (string?)answer?["message"]?["content"];
            return string.IsNullOrWhiteSpace(text)
                ? new OllamaModelTest(model, false, $"{model} answered with no text.")
                : new OllamaModelTest(model, true, $"{model} answered.");
        }
        catch (HttpRequestException ex)
        {
            return new OllamaModelTest(model, false, $"{model} could not be reached: {ex.Message}");
        }
    }

    /// <summary>Tests whether the installed artifact with <paramref name="expectedDigest"/> makes a real tool call:
    /// offers one tool, asks the model to call it with a fresh value, and checks the call it makes.
    /// <paramref name="checkSource"/> runs before the request and may throw to stop the test.</summary>
    public async Task<OllamaToolProbeResult> ProbeExactAsync(
        string endpoint, string model, string expectedDigest, Action checkSource, CancellationToken ct = default)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        endpoint = ValidateEndpoint(endpoint);
        // SingleOrDefault throws if two listed names share one ModelKey.
        var installed = (await InventoryAsync(endpoint, ct).ConfigureAwait(false)).Models
            .SingleOrDefault(m => ManagedOllamaArtifact.ModelKey(m.Name) == ManagedOllamaArtifact.ModelKey(model));
        // SameDigest ignores a "sha256:" prefix and case, and a blank expected digest never
        // matches, so the probe returns Unavailable before checkSource runs or any chat is sent.
        if (installed is null || !ManagedOllamaArtifact.SameDigest(installed.Digest, expectedDigest))
            return new(OllamaToolProbeVerdict.Unavailable, $"{model} is not installed at the tested version.", DateTimeOffset.UtcNow) { Duration = System.Diagnostics.Stopwatch.GetElapsedTime(started) };
        // Runs only after the installed version is confirmed and before the chat; an exception
        // from it ends the probe and reaches the caller.
        checkSource();

        // Eight hex characters from a new GUID each run, so only a call carrying this exact value
        // passes, not one that repeats a fixed or earlier value.
        var nonce = Guid.NewGuid().ToString("N")[..8];
        // The listed name is sent rather than the caller's spelling, so the chat targets the
        // artifact whose digest was checked.
        using var response = await Client().PostAsJsonAsync(endpoint + "/api/chat", new
        {
            model = installed.Name,
            stream = false,
            messages = new[] { new { role = "user", content = $"Call record_value {{\"value\": \"{nonce}\"}} and nothing else." } },
            tools = new[]
            {
                new
                {
                    type = "function",
                    function = new
                    {
                        name = "record_value",
                        description = "Records one value.",
                        parameters = new { type = "object", properties = new { value = new { type = "string" } }, required = new[] { "value" } },
                    },
                },
            },
        }, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return new(OllamaToolProbeVerdict.Unavailable, $"{model} did not answer ({(int)response.StatusCode}).", DateTimeOffset.UtcNow) { Duration = System.Diagnostics.Stopwatch.GetElapsedTime(started) };
        var answer = await response.Content.ReadFromJsonAsync<JsonObject>(ct).ConfigureAwait(false);
        // Only the first tool call in the reply is examined.
        var call = (answer?["message"]?["tool_calls"] as JsonArray)?.FirstOrDefault()?["function"];
        // Arguments may arrive as an object or as a JSON-encoded string; a string is parsed first,
        // and a string that is not JSON throws.
        var arguments = call?["arguments"] is JsonValue text && text.TryGetValue<string>(out var raw) ? JsonNode.Parse(raw) : call?["arguments"];
        // Passed needs the name record_value and a value equal to the nonce exactly; anything
        // else, including no tool call at all, is Failed.
        return (string?)call?["name"] == "record_value" && (string?)arguments?["value"] == nonce
            ? new(OllamaToolProbeVerdict.Passed, $"{model} made a correct tool call.", DateTimeOffset.UtcNow)
            : new(OllamaToolProbeVerdict.Failed, $"{model} did not make the requested tool call.", DateTimeOffset.UtcNow) { Duration = System.Diagnostics.Stopwatch.GetElapsedTime(started) };
    }

    /// <summary>
    /// Registers the "Ollama" client that this client asks its factory for, with no timeout, since a pull streams
    /// its progress for as long as the download runs.
    /// </summary>
    public static void ConfigureHttpClient(IServiceCollection services)
        => services.AddHttpClient("Ollama", client => client.Timeout = Timeout.InfiniteTimeSpan);

    /// <summary>
    /// Resolved on every call, so each request gets a client from the factory when one was given.
    /// </summary>
    private HttpClient Client() => httpClientFactory?.CreateClient("Ollama") ?? Shared;
}
