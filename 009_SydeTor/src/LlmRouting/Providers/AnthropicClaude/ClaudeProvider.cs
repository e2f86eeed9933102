/*
 * Sends chat and model-list requests to Anthropic's Messages API over a named HTTP client, using a
 * key read from the key store. ChatWithToolsAsync turns the neutral request into a Messages body:
 * system-role text goes to the top-level system field, other turns go through Messages, and tools
 * are attached unless disabled. The reply's content blocks are split by type into text, thinking
 * and tool calls. Each call reads the key through KeyAsync before sending, and the model listing
 * also serves as the connectivity test.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting.Providers.AnthropicClaude;

/// <summary>Anthropic's Messages API (LlmProviders:Claude): /models and /messages with tools.</summary>
public sealed class ClaudeProvider(
    IOptions<ClaudeProviderOptions> options,
    IHttpClientFactory http,
    ILlmApiKeyProvider keys,
    ILogger<ClaudeProvider>? logger = null) : ILlmProvider
{
    /// <summary>Used when a call sets no limit; the Messages API requires one.</summary>
    private const int DefaultMaxTokens = 8192;

    /// <inheritdoc />
    public string ProviderName => "Claude";

    /// <inheritdoc />
    public async Task<(bool Success, string Message)> TestConnectivityAsync()
    {
        // Only LlmProviderException becomes a false result; any other exception thrown while
        // listing models propagates to the caller.
        try
        {
            var models = await GetAvailableModelsAsync().ConfigureAwait(false);
            return (true, $"{models.Count} model(s)");
        }
        catch (LlmProviderException ex)
        {
            return (false, ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<List<string>> GetAvailableModelsAsync()
    {
        var key = await KeyAsync().ConfigureAwait(false);
        // The listing passes CancellationToken.None, so it cannot be cancelled from here.
        var node = await LlmHttp.SendAsync(http.CreateClient(ProviderName), ProviderName, HttpMethod.Get,
            LlmHttp.Combine(options.Value.Endpoint, "models"), null, h => Headers(h, key), CancellationToken.None).ConfigureAwait(false);
        // Entries without a string id are dropped rather than failing the whole list.
        return (node["data"] as JsonArray ?? []).Select(m => (string?)m?["id"]).OfType<string>().ToList();
    }

    /// <inheritdoc />
    public bool SupportsVision(string model) => VisionModelFamilies.SupportsVision(ProviderName, model);

    /// <inheritdoc />
    public async Task<ChatToolUseResponse> ChatWithToolsAsync(ChatToolUseRequest request, CancellationToken ct = default)
    {
        // A per-call override model wins over the configured default, and a blank result is
        // rejected before the key is read.
        var model = request.Options?.OverrideModel ?? options.Value.DefaultModel;
        if (string.IsNullOrWhiteSpace(model))
            throw new LlmProviderException(ProviderName, LlmFailureCategory.InvalidRequest, "No Claude model is set.");
        var key = await KeyAsync().ConfigureAwait(false);

        // Only the Base part of the split model selection is sent as the model, while the unsplit
        // string is kept as the fallback Model in the response. max_tokens is always sent, with
        // DefaultMaxTokens used when the call sets none.
        var body = new JsonObject
        {
            ["model"] = ModelReasoningSelection.Split(model).Base,
            ["max_tokens"] = request.Options?.MaxTokens ?? DefaultMaxTokens,
            ["messages"] = Messages(request.Messages),
        };
        // The system prompt comes first, then the text of each system-role message, with blanks
        // dropped and the rest joined by blank lines. For example, prompt "Be brief" plus a system
        // message "Use SI" gives "Be brief\n\nUse SI". When nothing is left, the system field is
        // omitted.
        var system = string.Join("\n\n", new[] { request.SystemPrompt }
            .Concat(request.Messages.Where(m => m.Role == ChatRole.System).Select(LlmHttp.TextOf))
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        if (system.Length > 0) body["system"] = system;
        if (request.Options?.Temperature is { } temperature) body["temperature"] = temperature;
        if (!request.DisableToolCalls && request.Tools.Count > 0)
        {
            body["tools"] = new JsonArray([.. request.Tools.Select(t => (JsonNode)new JsonObject
            {
                ["name"] = t.Name,
                ["description"] = t.Description,
                ["input_schema"] = t.InputSchema.DeepClone(),
            })]);
        }

        var node = await LlmHttp.SendAsync(http.CreateClient(ProviderName), ProviderName, HttpMethod.Post,
            LlmHttp.Combine(options.Value.Endpoint, "messages"), body, h => Headers(h, key), ct).ConfigureAwait(false);
        var blocks = node["content"] as JsonArray ?? [];
        // Text and thinking are each concatenated across all blocks of their type, and an empty
        // result becomes null.
        var text = string.Concat(blocks.Where(b => (string?)b?["type"] == "text").Select(b => (string?)b!["text"]));
        var thinking = string.Concat(blocks.Where(b => (string?)b?["type"] == "thinking").Select(b => (string?)b!["thinking"]));
        return new ChatToolUseResponse
        {
            Text = text.Length == 0 ? null : text,
            Reasoning = thinking.Length == 0 ? null : thinking,
            ToolCalls = blocks.Where(b => (string?)b?["type"] == "tool_use")
                .Select(b => new ToolUsePart((string?)b!["id"] ?? "", (string?)b["name"] ?? "", LlmHttp.Arguments(b["input"])))
                .ToList(),
            StopReason = (string?)node["stop_reason"],
            Provider = ProviderName,
            Model = (string?)node["model"] ?? model,
            InputTokens = (int?)node["usage"]?["input_tokens"] ?? 0,
            OutputTokens = (int?)node["usage"]?["output_tokens"] ?? 0,
        };
    }

    /// <summary>The conversation as Messages API content blocks; tool results travel in user turns.</summary>
    private static JsonArray Messages(IReadOnlyList<ChatMessage> messages)
    {
        var result = new JsonArray();
        foreach (var message in messages.Where(m => m.Role != ChatRole.System))
        {
            var blocks = new JsonArray();
            foreach (var part in message.Parts)
            {
                JsonNode? block = part switch
                {
                    TextPart { Text.Length: > 0 } text => new JsonObject { ["type"] = "text", ["text"] = text.Text },
                    ImagePart image => new JsonObject
                    {
                        ["type"] = "image",
                        ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = image.MediaType, ["data"] = image.Base64Data },
                    },
                    ToolUsePart use => new JsonObject { ["type"] = "tool_use", ["id"] = use.Id, ["name"] = use.Name, ["input"] = use.Input.DeepClone() },
                    ToolResultPart done => new JsonObject
                    {
                        ["type"] = "tool_result", ["tool_use_id"] = done.ToolUseId, ["content"] = done.Content, ["is_error"] = done.IsError,
                    },
                    _ => null,
                };
                if (block is not null) blocks.Add(block);
            }
            // A message whose parts all map to nothing, such as only empty text or unknown part
            // types, is skipped rather than sent with empty content.
            if (blocks.Count == 0) continue;
            // Every role other than assistant is sent as user, so tool results land in user turns.
            result.Add(new JsonObject { ["role"] = message.Role == ChatRole.Assistant ? "assistant" : "user", ["content"] = blocks });
        }

        return result;
    }

    /// <summary>
    /// A null or empty stored key throws an Authentication failure instead of letting an
    /// unauthenticated request go out.
    /// </summary>
    private async Task<string> KeyAsync() =>
        await keys.GetApiKeyAsync(ProviderName).ConfigureAwait(false) is { Length: > 0 } key
            ? key
            : throw new LlmProviderException(ProviderName, LlmFailureCategory.Authentication, "No API key is saved for Claude.");

    private void Headers(HttpRequestHeaders headers, string key)
    {
        headers.Add("x-api-key", key);
        headers.Add("anthropic-version", options.Value.ApiVersion);
    }
}
