/*
 * Sends chat and model-list requests to Google's Gemini API, authenticating each call with the
 * x-goog-api-key header. ChatWithToolsAsync maps the neutral conversation into contents, moves
 * system text to systemInstruction, puts tools in one functionDeclarations entry and puts limits
 * in generationConfig. Tool results carry only an ID, so function names are first collected from
 * the tool calls in the same request. From the reply, only the first candidate is read, and its
 * parts are split into answer text, thought text and function calls.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;

namespace SydeTor.LlmRouting.Providers.Gemini;

/// <summary>Google's Gemini API (LlmProviders:Gemini): /models and models/{model}:generateContent with function declarations.</summary>
public sealed class GeminiProvider(
    IOptions<GeminiProviderOptions> options,
    IHttpClientFactory http,
    ILlmApiKeyProvider keys,
    ILogger<GeminiProvider>? logger = null) : ILlmProvider
{
    /// <inheritdoc />
    public string ProviderName => "Gemini";

    /// <inheritdoc />
    public async Task<(bool Success, string Message)> TestConnectivityAsync()
    {
        // Only LlmProviderException becomes a false result; other exceptions from the listing
        // propagate.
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
        var node = await LlmHttp.SendAsync(http.CreateClient(ProviderName), ProviderName, HttpMethod.Get,
            LlmHttp.Combine(options.Value.Endpoint, "models"), null, h => h.Add("x-goog-api-key", key), CancellationToken.None).ConfigureAwait(false);
        // A name such as "models/gemini-pro" loses its "models/" prefix, and entries without a
        // string name are dropped.
        return (node["models"] as JsonArray ?? [])
            .Select(m => (string?)m?["name"])
            .OfType<string>()
            .Select(name => name.StartsWith("models/", StringComparison.Ordinal) ? name["models/".Length..] : name)
            .ToList();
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
            throw new LlmProviderException(ProviderName, LlmFailureCategory.InvalidRequest, "No Gemini model is set.");
        var key = await KeyAsync().ConfigureAwait(false);

        // Maps each tool-use ID to its function name, keeping the first call when an ID repeats.
        // functionResponse needs the name, which a ToolResultPart does not carry, and an unmatched
        // ID gets an empty name.
        var names = request.Messages.SelectMany(m => m.Parts.OfType<ToolUsePart>())
            .GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First().Name);
        var contents = new JsonArray();
        foreach (var message in request.Messages.Where(m => m.Role != ChatRole.System))
        {
            var parts = new JsonArray();
            foreach (var part in message.Parts)
            {
                JsonNode? item = part switch
                {
                    TextPart { Text.Length: > 0 } said => new JsonObject { ["text"] = said.Text },
                    ImagePart image => new JsonObject { ["inlineData"] = new JsonObject { ["mimeType"] = image.MediaType, ["data"] = image.Base64Data } },
                    ToolUsePart use => new JsonObject { ["functionCall"] = new JsonObject { ["name"] = use.Name, ["args"] = use.Input.DeepClone() } },
                    ToolResultPart done => new JsonObject
                    {
                        ["functionResponse"] = new JsonObject
                        {
                            ["name"] = names.GetValueOrDefault(done.ToolUseId, ""),
                            ["response"] = new JsonObject { ["content"] = done.Content, ["isError"] = done.IsError },
                        },
                    },
                    _ => null,
                };
                if (item is not null) parts.Add(item);
            }
            // Empty text and unknown part types are dropped, a message left with no parts is
            // skipped, and every non-assistant role is sent as user.
            if (parts.Count > 0)
                contents.Add(new JsonObject { ["role"] = message.Role == ChatRole.Assistant ? "model" : "user", ["parts"] = parts });
        }

        var body = new JsonObject { ["contents"] = contents };
        var system = string.Join("\n\n", new[] { request.SystemPrompt }
            .Concat(request.Messages.Where(m => m.Role == ChatRole.System).Select(LlmHttp.TextOf))
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        // The system prompt and the text of system-role messages are joined by blank lines, with
        // blanks dropped; when nothing remains, no systemInstruction is sent.
        if (system.Length > 0) body["systemInstruction"] = new JsonObject { ["parts"] = new JsonArray(new JsonObject { ["text"] = system }) };
        if (!request.DisableToolCalls && request.Tools.Count > 0)
        {
            // All tools go into a single tools entry, and their schemas are cloned because a
            // JsonNode can have only one parent.
            body["tools"] = new JsonArray(new JsonObject
            {
                ["functionDeclarations"] = new JsonArray([.. request.Tools.Select(t => (JsonNode)new JsonObject
                {
                    ["name"] = t.Name,
                    ["description"] = t.Description,
                    ["parameters"] = t.InputSchema.DeepClone(),
                })]),
            });
        }
        // No output limit is filled in here, unlike Claude's max_tokens: generationConfig is sent
        // only when the call sets a limit or a temperature.
        var generation = new JsonObject();
        if (request.Options?.MaxTokens is { } maxTokens) generation["maxOutputTokens"] = maxTokens;
        if (request.Options?.Temperature is { } temperature) generation["temperature"] = temperature;
        if (generation.Count > 0) body["generationConfig"] = generation;

        // Only the Base part of the split model selection is URL-escaped into the generateContent
        // path.
        var node = await LlmHttp.SendAsync(http.CreateClient(ProviderName), ProviderName, HttpMethod.Post,
            LlmHttp.Combine(options.Value.Endpoint, $"models/{Uri.EscapeDataString(ModelReasoningSelection.Split(model).Base)}:generateContent"), body,
            h => h.Add("x-goog-api-key", key), ct).ConfigureAwait(false);
        // Only the first candidate is read. With no candidates, the text, reasoning and tool calls
        // come out null or empty.
        var candidate = (node["candidates"] as JsonArray)?.FirstOrDefault();
        var answer = candidate?["content"]?["parts"] as JsonArray ?? [];
        // Parts marked as thought are kept out of the answer text, and their text is collected as
        // reasoning instead.
        var text = string.Concat(answer.Where(p => p?["text"] is not null && (bool?)p["thought"] != true).Select(p => (string?)p!["text"]));
        var thought = string.Concat(answer.Where(p => (bool?)p?["thought"] == true).Select(p => (string?)p!["text"]));
        // A function call without an id gets a generated one, "call_" plus 32 hex digits, so a
        // later tool result can still refer to it. Model reports the requested selection, not a
        // value from the reply.
        return new ChatToolUseResponse
        {
            Text = text.Length == 0 ? null : text,
            Reasoning = thought.Length == 0 ? null : thought,
            ToolCalls = answer.Where(p => p?["functionCall"] is not null)
                .Select(p => new ToolUsePart(
                    (string?)p!["functionCall"]!["id"] ?? "call_" + Guid.NewGuid().ToString("N"),
                    (string?)p["functionCall"]!["name"] ?? "",
                    LlmHttp.Arguments(p["functionCall"]!["args"])))
                .ToList(),
            StopReason = (string?)candidate?["finishReason"],
            Provider = ProviderName,
            Model = model,
            InputTokens = (int?)node["usageMetadata"]?["promptTokenCount"] ?? 0,
            OutputTokens = (int?)node["usageMetadata"]?["candidatesTokenCount"] ?? 0,
        };
    }

    /// <summary>
    /// A null or empty stored key throws an Authentication failure before the request is sent.
    /// </summary>
    private async Task<string> KeyAsync() =>
        await keys.GetApiKeyAsync(ProviderName).ConfigureAwait(false) is { Length: > 0 } key
            ? key
            : throw new LlmProviderException(ProviderName, LlmFailureCategory.Authentication, "No API key is saved for Gemini.");
}
