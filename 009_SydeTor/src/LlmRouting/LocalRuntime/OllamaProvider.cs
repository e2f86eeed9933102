/*
 * Sends chat requests to one Ollama server's native /api/chat and reads its model list, with the
 * endpoint validated from options on every use. ChatWithToolsAsync builds the body from the
 * request. When the services were given, it then takes an admission lease resolved against the
 * server's current digest, then a turn from the runtime manager, and holds both until the answer
 * is parsed. A 404 with AutoPullMissingModels set pulls the base model through the setup client
 * and sends the chat once more. Messages converts the transcript and pairs each tool result with
 * the name of the call that produced it.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Configuration;
using SydeTor.LlmRouting.Providers;

namespace SydeTor.LlmRouting.LocalRuntime;

/// <summary>A local Ollama server through its native API (/api/tags, /api/chat with tools), at
/// LlmProviders:Ollama:Endpoint. It needs no key; with AutoPullMissingModels a missing model is pulled first.
/// Without native tools it is used for plain chat and is sent no tool definitions. With an admission, each
/// request first admits the installed artifact it will run on; with a runtime manager, it waits its turn on the runtime.</summary>
public sealed class OllamaProvider(
    IOptions<OllamaProviderOptions> options,
    IHttpClientFactory http,
    OllamaSetupClient setup,
    ILogger<OllamaProvider>? logger = null,
    bool nativeTools = true,
    IOllamaArtifactAdmission? admission = null,
    ILocalLlmRuntimeManager? runtime = null) : ILlmProvider, ICredentialFreeLlmProvider, ILlmModelCatalogProvider
{
    /// <inheritdoc />
    public string ProviderName => "Ollama";

    /// <summary>
    /// Validated on each read, so an invalid setting surfaces as an ArgumentException from
    /// whichever call first uses it.
    /// </summary>
    private string Endpoint => OllamaSetupClient.ValidateEndpoint(options.Value.Endpoint);

    /// <inheritdoc />
    public async Task<(bool Success, string Message)> TestConnectivityAsync()
    {
        // Only provider errors and an invalid endpoint become a (false, message) result; any other
        // exception reaches the caller.
        try
        {
            var version = await LlmHttp.SendAsync(http.CreateClient(ProviderName), ProviderName, HttpMethod.Get,
                LlmHttp.Combine(Endpoint, "api/version"), null, null, CancellationToken.None).ConfigureAwait(false);
            return (true, $"Ollama {(string?)version["version"]} at {Endpoint}");
        }
        catch (Exception ex) when (ex is LlmProviderException or ArgumentException)
        {
            return (false, ex.Message);
        }
    }

    /// <inheritdoc />
    public async Task<List<string>> GetAvailableModelsAsync()
    {
        var tags = await LlmHttp.SendAsync(http.CreateClient(ProviderName), ProviderName, HttpMethod.Get,
            LlmHttp.Combine(Endpoint, "api/tags"), null, null, CancellationToken.None).ConfigureAwait(false);
        // Entries without a string name are dropped, and a reply with no models array gives an
        // empty list.
        return (tags["models"] as JsonArray ?? [])
            .Select(m => (string?)m?["name"])
            .OfType<string>()
            .ToList();
    }

    /// <summary>The installed models with the capabilities the server reports for each.</summary>
    public async Task<LlmModelCatalog> GetModelCatalogAsync(CancellationToken ct = default)
    {
        // The catalog comes from the setup client's inventory, which asks /api/show about each
        // model, so SupportsTools follows the server's reported capabilities and not the name.
        var inventory = await setup.InventoryAsync(Endpoint, ct).ConfigureAwait(false);
        return new LlmModelCatalog([.. inventory.Models.Select(m => m.Name)], "ollama-installed")
        {
            Details = [.. inventory.Models.Select(m => new LlmCatalogModel(m.Name) { SupportsTools = m.SupportsTools })],
        };
    }

    /// <inheritdoc />
    public bool SupportsVision(string model) => VisionModelFamilies.SupportsVision(ProviderName, model);

    /// <inheritdoc />
    public async Task<ChatToolUseResponse> ChatWithToolsAsync(ChatToolUseRequest request, CancellationToken ct = default)
    {
        // A per-request override wins over the configured default; a blank result fails as
        // InvalidRequest before anything is sent.
        var model = request.Options?.OverrideModel ?? options.Value.DefaultModel;
        if (string.IsNullOrWhiteSpace(model))
            throw new LlmProviderException(ProviderName, LlmFailureCategory.InvalidRequest, "No Ollama model is set.");

        // Only the base name goes to the server as the model; a non-empty effort from the split is
        // sent as the think field.
        var (baseModel, effort) = ModelReasoningSelection.Split(model);
        var body = new JsonObject
        {
            ["model"] = baseModel,
            ["stream"] = false,
            ["messages"] = Messages(request),
        };
        if (effort.Length > 0) body["think"] = effort;
        // Tools are sent only when the provider was built with native tools, the request allows
        // tool calls and has at least one; DeepClone is needed because a JsonNode can belong to
        // only one parent.
        if (nativeTools && !request.DisableToolCalls && request.Tools.Count > 0)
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
        // Max tokens and temperature go into Ollama's options object, with max tokens named
        // num_predict; the object is left out when neither is set.
        var sampling = new JsonObject();
        if (request.Options?.MaxTokens is { } maxTokens) sampling["num_predict"] = maxTokens;
        if (request.Options?.Temperature is { } temperature) sampling["temperature"] = temperature;
        if (sampling.Count > 0) body["options"] = sampling;

        // The closure reads the current digest from /api/tags so admission judges the artifact
        // actually installed. Both usings end at method exit, the turn first, so the lease covers
        // the queue wait, the chat and any pull.
        using var lease = admission is null
            ? null
            : await admission.AdmitAsync(Endpoint, async () => (baseModel, await DigestAsync(baseModel, ct).ConfigureAwait(false)), ct).ConfigureAwait(false);
        // Only an explicit Background interactivity is queued as Background; a missing option
        // counts as Interactive.
        using var turn = runtime is null
            ? null
            : await runtime.EnterAsync(new LocalLlmRuntimeQueueItem
            {
                Application = "MileVan",
                Provider = ProviderName,
                Model = baseModel,
                Interactivity = request.Options?.Interactivity ?? LlmInteractivity.Interactive,
                SchedulingClass = request.Options?.Interactivity == LlmInteractivity.Background
                    ? LocalLlmSchedulingClass.Background
                    : LocalLlmSchedulingClass.Interactive,
            }, ct).ConfigureAwait(false);
        JsonNode answer;
        try
        {
            answer = await PostChatAsync(body, ct).ConfigureAwait(false);
        }
        catch (LlmProviderException ex) when (ex.Status == HttpStatusCode.NotFound && options.Value.AutoPullMissingModels)
        {
            // The pull stream is drained only for its effect, and an error line in it throws; the
            // retry is single, so a second failure propagates.
            logger?.LogInformation("Ollama lacks {Model}; pulling it first.", model);
            await foreach (var _ in setup.PullAsync(Endpoint, baseModel, ct).ConfigureAwait(false)) { }
            answer = await PostChatAsync(body, ct).ConfigureAwait(false);
        }

        var message = answer["message"];
        // Any tool call sets StopReason to "tool_calls" whatever done_reason says; the model falls
        // back to the requested string with its effort, and missing token counts become 0.
        var calls = LlmHttp.ToolCalls(message);
        return new ChatToolUseResponse
        {
            Text = (string?)message?["content"],
            Reasoning = (string?)message?["thinking"],
            ToolCalls = calls,
            StopReason = calls.Count > 0 ? "tool_calls" : (string?)answer["done_reason"],
            Provider = ProviderName,
            Model = (string?)answer["model"] ?? model,
            InputTokens = (int?)answer["prompt_eval_count"] ?? 0,
            OutputTokens = (int?)answer["eval_count"] ?? 0,
        };
    }

    /// <summary>The installed digest of <paramref name="model"/>, or null when the server lists no such model.</summary>
    private async Task<string?> DigestAsync(string model, CancellationToken ct)
    {
        var tags = await LlmHttp.SendAsync(http.CreateClient(ProviderName), ProviderName, HttpMethod.Get,
            LlmHttp.Combine(Endpoint, "api/tags"), null, null, ct).ConfigureAwait(false);
        // The first entry whose name matches under ModelKey gives the digest, so "Qwen3" matches a
        // listed "qwen3:latest".
        return (tags["models"] as JsonArray ?? [])
            .Where(m => ManagedOllamaArtifact.ModelKey((string?)m?["name"] ?? "") == ManagedOllamaArtifact.ModelKey(model))
            .Select(m => (string?)m!["digest"])
            .FirstOrDefault();
    }

    private Task<JsonNode> PostChatAsync(JsonObject body, CancellationToken ct) =>
        LlmHttp.SendAsync(http.CreateClient(ProviderName), ProviderName, HttpMethod.Post,
            LlmHttp.Combine(Endpoint, "api/chat"), body, null, ct);

    /// <summary>The conversation in Ollama's form: images as base64 lists, tool calls with object arguments,
    /// tool results as tool-role messages naming their tool.</summary>
    private static JsonArray Messages(ChatToolUseRequest request)
    {
        // Maps each tool-call id to its name so a later tool result can report tool_name; for a
        // repeated id the first name is kept, and a result with an unknown id gets an empty name.
        var names = request.Messages.SelectMany(m => m.Parts.OfType<ToolUsePart>())
            .GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First().Name);
        var messages = new JsonArray();
        if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = request.SystemPrompt });
        foreach (var message in request.Messages)
        {
            // A message's tool results go out as separate tool-role messages ahead of its own
            // text, images and calls.
            foreach (var result in message.Parts.OfType<ToolResultPart>())
            {
                messages.Add(new JsonObject
                {
                    ["role"] = "tool",
                    ["content"] = result.Content,
                    ["tool_name"] = names.GetValueOrDefault(result.ToolUseId, ""),
                });
            }

            var text = LlmHttp.TextOf(message);
            var images = message.Parts.OfType<ImagePart>().ToList();
            var calls = message.Parts.OfType<ToolUsePart>().ToList();
            // A message with nothing left after its tool results is skipped rather than sent as an
            // empty turn.
            if (text.Length == 0 && images.Count == 0 && calls.Count == 0)
                continue;
            // A Tool-role message is sent as user, because its results were already written out
            // above.
            var item = new JsonObject
            {
                ["role"] = ChatTranscriptJson.RoleToString(message.Role == ChatRole.Tool ? ChatRole.User : message.Role),
                ["content"] = text,
            };
            if (images.Count > 0)
                item["images"] = new JsonArray([.. images.Select(i => (JsonNode)i.Base64Data)]);
            if (calls.Count > 0)
            {
                // Arguments are sent as a cloned JSON object, not as an encoded string.
                item["tool_calls"] = new JsonArray([.. calls.Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = c.Id,
                    ["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = c.Input.DeepClone() },
                })]);
            }
            messages.Add(item);
        }

        return messages;
    }
}
