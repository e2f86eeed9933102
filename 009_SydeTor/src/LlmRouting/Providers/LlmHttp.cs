using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.LlmRouting.Providers;

/// <summary>A provider call the server refused or failed, with its category.</summary>
public sealed class LlmProviderException(string provider, LlmFailureCategory category, string message, HttpStatusCode? status = null)
    : Exception($"{provider}: {message}")
{
    /// <summary>The provider that failed.</summary>
    public string Provider { get; } = provider;

    /// <summary>What kind of failure it was.</summary>
    public LlmFailureCategory Category { get; } = category;

    /// <summary>The HTTP status, when the server answered.</summary>
    public HttpStatusCode? Status { get; } = status;
}

/// <summary>The JSON-over-HTTP plumbing every provider shares.</summary>
internal static class LlmHttp
{
    /// <summary>Joins a base address and a path with exactly one slash.</summary>
    public static Uri Combine(string endpoint, string path) => new(endpoint.TrimEnd('/') + "/" + path.TrimStart('/'));

    /// <summary>Sends <paramref name="body"/> (or nothing, for a GET) and returns the parsed JSON answer; a failing status throws <see cref="LlmProviderException"/>.</summary>
    public static async Task<JsonNode> SendAsync(
        HttpClient http, string provider, HttpMethod method, Uri uri, JsonNode? body,
        Action<HttpRequestHeaders>? headers, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, uri);
        headers?.Invoke(request.Headers);
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new LlmProviderException(provider, LlmFailureCategory.Network, ex.Message);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new LlmProviderException(provider, LlmFailureCategory.Timeout, ex.Message);
        }

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new LlmProviderException(provider, Categorize(response.StatusCode), ErrorText(response.StatusCode, text), response.StatusCode);
            try
            {
                return JsonNode.Parse(text) ?? new JsonObject();
            }
            catch (System.Text.Json.JsonException)
            {
                throw new LlmProviderException(provider, LlmFailureCategory.ServerError, "The server's answer is not JSON.");
            }
        }
    }

    /// <summary>The failure category an HTTP status stands for.</summary>
    public static LlmFailureCategory Categorize(HttpStatusCode status) => (int)status switch
    {
        401 or 403 => LlmFailureCategory.Authentication,
        402 => LlmFailureCategory.QuotaExceeded,
        404 => LlmFailureCategory.ModelNotFound,
        408 or 504 => LlmFailureCategory.Timeout,
        413 => LlmFailureCategory.ContextTooLong,
        429 => LlmFailureCategory.RateLimited,
        >= 500 => LlmFailureCategory.ServerError,
        _ => LlmFailureCategory.InvalidRequest,
    };

    /// <summary>The status and the server's own error message, where its body has one.</summary>
    private static string ErrorText(HttpStatusCode status, string body)
    {
        string? message = null;
        try
        {
            var node = JsonNode.Parse(body);
            message = node?["error"] switch
            {
                JsonValue value => (string?)value,
                JsonObject error => (string?)error["message"],
                _ => (string?)node?["message"],
            };
        }
        catch (System.Text.Json.JsonException)
        {
            message = body.Length > 300 ? body[..300] : body;
        }

        return $"{(int)status} {status}" + (string.IsNullOrWhiteSpace(message) ? "" : ": " + message);
    }

    /// <summary>The text of a message's text parts, joined.</summary>
    public static string TextOf(ChatMessage message) =>
        string.Concat(message.Parts.OfType<TextPart>().Select(p => p.Text));

    /// <summary>The tool call's arguments as a JSON object, from a JSON string or an object.</summary>
    public static JsonObject Arguments(JsonNode? arguments) => arguments switch
    {
        JsonObject obj => (JsonObject)obj.DeepClone(),
        JsonValue value when value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text)
            => JsonNode.Parse(text) as JsonObject ?? new JsonObject(),
        _ => new JsonObject(),
    };

    /// <summary>The tool calls of an OpenAI-style message (<c>tool_calls</c> with <c>function</c> name and arguments).</summary>
    public static List<ToolUsePart> ToolCalls(JsonNode? message) =>
        (message?["tool_calls"] as JsonArray ?? [])
            .Where(c => c?["function"] is not null)
            .Select(c => new ToolUsePart(
                (string?)c!["id"] ?? "call_" + Guid.NewGuid().ToString("N"),
                (string?)c["function"]!["name"] ?? "",
                Arguments(c["function"]!["arguments"])))
            .ToList();
}
