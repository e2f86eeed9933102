/*
 * Speaks the OpenAI-style chat completions protocol for any server that offers it. A chat call
 * takes the model from the request or the default, builds the JSON body from the system prompt,
 * the messages and the tools, POSTs it to chat/completions through LlmHttp.SendAsync and maps the
 * first choice to a ChatToolUseResponse. The model catalog comes from a GET of /models, and the
 * connectivity test reuses that listing. Every call resolves the API key first and then creates a
 * named HttpClient from the factory.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting.Providers.OpenAiCompatible;

/// <summary>A client of an OpenAI-style chat completions API (/models, /chat/completions with tools).
/// OpenAI, DeepSeek, OpenRouter, Grok, Hugging Face, Venice, LM Studio and added sources all speak it.</summary>
public class OpenAiCompatibleProvider : ILlmProvider, ILlmModelCatalogProvider
{
    private readonly IHttpClientFactory _http;
    private readonly ILlmApiKeyProvider? _keys;
    /// <summary>
    /// Consulted only when the key provider is absent or returns a blank key.
    /// </summary>
    private readonly Func<string?>? _fallbackKey;

    /// <summary>A client of the API at <paramref name="endpoint"/> (its /v1 root).</summary>
    public OpenAiCompatibleProvider(
        string providerName,
        string endpoint,
        string? defaultModel,
        bool requiresApiKey,
        IHttpClientFactory http,
        ILlmApiKeyProvider? keys,
        ILogger? logger = null,
        Func<string?>? fallbackKey = null)
    {
        ProviderName = providerName;
        Endpoint = endpoint;
        DefaultModel = defaultModel;
        RequiresApiKey = requiresApiKey;
        _http = http;
        _keys = keys;
        _fallbackKey = fallbackKey;
        Logger = logger;
    }

    /// <inheritdoc />
    public string ProviderName { get; }

    /// <summary>The API's /v1 root.</summary>
    public string Endpoint { get; }

    /// <summary>The model used when a call names none.</summary>
    public string? DefaultModel { get; }

    /// <summary>Whether a call without a key is refused before it is sent.</summary>
    public bool RequiresApiKey { get; }

    /// <summary>Where the provider logs.</summary>
    protected ILogger? Logger { get; }

    /// <inheritdoc />
    public async Task<(bool Success, string Message)> TestConnectivityAsync()
    {
        // Listing the models is the probe. Provider, invalid-operation and cancellation exceptions
        // become a false result with their message, and any other exception propagates.
        try
        {
            var models = await GetAvailableModelsAsync().ConfigureAwait(false);
            return (true, $"{models.Count} model(s) at {Endpoint}");
        }
        catch (Exception ex) when (ex is LlmProviderException or InvalidOperationException or OperationCanceledException)
        {
            return (false, ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<List<string>> GetAvailableModelsAsync() =>
        [.. (await GetModelCatalogAsync().ConfigureAwait(false)).Models];

    /// <summary>The /models listing, with context size, prices (per token, as OpenRouter gives them) and tool support where the server says.</summary>
    public async Task<LlmModelCatalog> GetModelCatalogAsync(CancellationToken ct = default)
    {
        // Runs before any request, so a provider that requires a key and has none throws an
        // Authentication failure without touching the network.
        var key = await ApiKeyAsync().ConfigureAwait(false);
        var node = await LlmHttp.SendAsync(CreateClient(), ProviderName, HttpMethod.Get,
            LlmHttp.Combine(Endpoint, "models"), null, h => Authorize(h, key), ct).ConfigureAwait(false);
        // A missing data array yields an empty catalog, and entries without an id are dropped.
        var details = (node["data"] as JsonArray ?? [])
            .Where(m => !string.IsNullOrWhiteSpace((string?)m?["id"]))
            .Select(m => new LlmCatalogModel((string)m!["id"]!)
            {
                ContextTokens = (int?)m["context_length"],
                InputPricePerMillionUsd = PerMillion(m["pricing"]?["prompt"]),
                OutputPricePerMillionUsd = PerMillion(m["pricing"]?["completion"]),
                SupportsTools = (m["supported_parameters"] as JsonArray)?.Any(p => (string?)p == "tools") ?? false,
            })
            .ToList();
        // Models and Details hold the same entries in the same order, and the catalog is named
        // after the provider plus "-models".
        return new LlmModelCatalog([.. details.Select(d => d.Id)], ProviderName + "-models") { Details = details };
    }

    /// <summary>
    /// Turns a per-token price string into dollars per million tokens. For example, "0.000002"
    /// parses as 0.000002 and becomes 2. An absent or unparsable value gives null.
    /// </summary>
    private static decimal? PerMillion(JsonNode? perToken) =>
        decimal.TryParse((string?)perToken, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var price)
            ? price * 1_000_000m
            : null;

    /// <inheritdoc />
    public virtual bool SupportsVision(string model) => VisionModelFamilies.SupportsVision(ProviderName, model);

    /// <inheritdoc />
    public async Task<ChatToolUseResponse> ChatWithToolsAsync(ChatToolUseRequest request, CancellationToken ct = default)
    {
        // The request's override model wins over the configured default, and a blank result stops
        // the call before a key is fetched.
        var model = request.Options?.OverrideModel ?? DefaultModel;
        if (string.IsNullOrWhiteSpace(model))
            throw new LlmProviderException(ProviderName, LlmFailureCategory.InvalidRequest, "No model is set for this provider.");
        var key = await ApiKeyAsync().ConfigureAwait(false);

        // The name is split into base model and effort, and reasoning_effort is sent only when the
        // effort is non-empty.
        var (baseModel, effort) = ModelReasoningSelection.Split(model);
        var body = new JsonObject
        {
            ["model"] = baseModel,
            ["messages"] = Messages(request),
        };
        if (effort.Length > 0) body["reasoning_effort"] = effort;
        // Tools are omitted when tool calls are disabled or none are given. Each schema is
        // deep-cloned because a JsonNode can belong to only one parent.
        if (!request.DisableToolCalls && request.Tools.Count > 0)
        {
            body["tools"] = new JsonArray([.. request.Tools.Select(t => (JsonNode)new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = t.Name,
                    ["description"] = t.Description,
                    ["parameters"] = t.InputSchema.DeepClone(),
                },
            })]);
        }
        // Both options are sent only when set, so the server's own defaults apply otherwise.
        if (request.Options?.MaxTokens is { } maxTokens) body["max_tokens"] = maxTokens;
        if (request.Options?.Temperature is { } temperature) body["temperature"] = temperature;

        var node = await LlmHttp.SendAsync(CreateClient(), ProviderName, HttpMethod.Post,
            LlmHttp.Combine(Endpoint, "chat/completions"), body, h => Authorize(h, key), ct).ConfigureAwait(false);
        // Only the first choice is read. A missing or empty choices array counts as a ServerError.
        var choice = (node["choices"] as JsonArray)?.FirstOrDefault()
            ?? throw new LlmProviderException(ProviderName, LlmFailureCategory.ServerError, "The answer has no choices.");
        var message = choice["message"];
        var calls = LlmHttp.ToolCalls(message);
        // Reasoning prefers reasoning_content over reasoning, and Model falls back to the
        // requested name, effort included. Missing usage counts become 0.
        return new ChatToolUseResponse
        {
            Text = (string?)message?["content"],
            Reasoning = (string?)message?["reasoning_content"] ?? (string?)message?["reasoning"],
            ToolCalls = calls,
            StopReason = (string?)choice["finish_reason"],
            Provider = ProviderName,
            Model = (string?)node["model"] ?? model,
            InputTokens = (int?)node["usage"]?["prompt_tokens"] ?? 0,
            OutputTokens = (int?)node["usage"]?["completion_tokens"] ?? 0,
        };
    }

    /// <summary>The conversation in the chat completions form: tool results become tool-role messages.</summary>
    private static JsonArray Messages(ChatToolUseRequest request)
    {
        var messages = new JsonArray();
        if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = request.SystemPrompt });
        foreach (var message in request.Messages)
        {
            // Each tool result becomes its own tool-role message, emitted ahead of the same
            // message's text, images and calls.
            foreach (var result in message.Parts.OfType<ToolResultPart>())
                messages.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = result.ToolUseId, ["content"] = result.Content });

            var text = LlmHttp.TextOf(message);
            var images = message.Parts.OfType<ImagePart>().ToList();
            var calls = message.Parts.OfType<ToolUsePart>().ToList();
            // A message holding nothing but tool results adds no further item.
            if (text.Length == 0 && images.Count == 0 && calls.Count == 0)
                continue;

            // A Tool-role message's remaining parts go out as user, since the tool role here
            // carries only results linked by tool_call_id.
            var item = new JsonObject { ["role"] = ChatTranscriptJson.RoleToString(message.Role == ChatRole.Tool ? ChatRole.User : message.Role) };
            // Without images the content is a plain string. With images it becomes an array with
            // the text part first, then one data-URL image part per image.
            item["content"] = images.Count == 0
                ? text
                : new JsonArray([
                    new JsonObject { ["type"] = "text", ["text"] = text },
                    .. images.Select(i => (JsonNode)new JsonObject
                    {
                        ["type"] = "image_url",
                        ["image_url"] = new JsonObject { ["url"] = $"data:{i.MediaType};base64,{i.Base64Data}" },
                    })]);
            if (calls.Count > 0)
            {
                // The call's input object is serialized to a JSON string, the form the arguments
                // field takes.
                item["tool_calls"] = new JsonArray([.. calls.Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = c.Id,
                    ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = c.Input.ToJsonString() },
                })]);
            }
            messages.Add(item);
        }

        return messages;
    }

    /// <summary>
    /// The client is named after the provider, so its factory configuration is looked up by that
    /// name.
    /// </summary>
    private HttpClient CreateClient() => _http.CreateClient(ProviderName);

    /// <summary>
    /// Looks up the key provider first and the fallback second. A blank result is returned as-is
    /// when no key is required.
    /// </summary>
    private async Task<string?> ApiKeyAsync()
    {
        var key = _keys is null ? null : await _keys.GetApiKeyAsync(ProviderName).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(key)) key = _fallbackKey?.Invoke();
        if (RequiresApiKey && string.IsNullOrWhiteSpace(key))
            throw new LlmProviderException(ProviderName, LlmFailureCategory.Authentication, "No API key is saved for this provider.");
        return key;
    }

    /// <summary>
    /// A blank key sends no Authorization header at all, which is how key-free local servers are
    /// reached.
    /// </summary>
    private static void Authorize(System.Net.Http.Headers.HttpRequestHeaders headers, string? key)
    {
        if (!string.IsNullOrWhiteSpace(key))
            headers.Authorization = new("Bearer", key);
    }
}
