/*
 * Runs a subscription CLI headless as a chat model, one process per call. The system prompt, tool
 * instructions and messages become one prompt, and each CLI gets its own command line and its own
 * way of taking the prompt, run under the configured call timeout. Only Claude Code's output is
 * read as JSON with token counts; the others give plain text and zero counts. The reply's first
 * marker line naming an offered tool becomes a single tool call.
 */
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Options;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.LlmRouting.Providers;

namespace SydeTor.LlmRouting.Services;

/// <summary>A subscription CLI (Claude Code, Codex, Gemini CLI, Grok) run headless as a model: the conversation
/// and the offered tools go in as one prompt; a reply line "TOOL_CALL {"name": ..., "arguments": {...}}" is a tool call.</summary>
public sealed class SubscriptionCliProvider(
    string providerName,
    SubscriptionCliSetupService setup,
    IOptions<SubscriptionCliProviderOptions> options) : ILlmProvider, ICredentialFreeLlmProvider
{
    /// <summary>
    /// The trailing space is part of the marker: the prompt shows it, and the parser requires it,
    /// case-sensitively, at the start of a trimmed line.
    /// </summary>
    private const string ToolCallMarker = "TOOL_CALL ";

    /// <summary>
    /// Has an entry for each CLI in SubscriptionCliDiscovery.Tools, so the model lookup cannot
    /// miss; an unknown name already throws when ProviderName is set.
    /// </summary>
    private static readonly Dictionary<string, string[]> Models = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ClaudeCode"] = ["sonnet", "opus", "haiku"],
        ["CodexCli"] = ["gpt-5-codex", "gpt-5"],
        ["GeminiCli"] = ["gemini-2.5-pro", "gemini-2.5-flash"],
        ["GrokCli"] = ["grok-code-fast-1", "grok-4"],
    };

    /// <inheritdoc />
    public string ProviderName { get; } = SubscriptionCliDiscovery.Tool(providerName).ProviderName;

    /// <inheritdoc />
    public async Task<(bool Success, string Message)> TestConnectivityAsync()
    {
        var status = await setup.GetStatusAsync(ProviderName).ConfigureAwait(false);
        // AuthUnknown counts as reachable because sign-in can't be checked from outside there; any
        // other stage fails with its message or stage name.
        return status.Stage is SubscriptionCliStage.Ready or SubscriptionCliStage.AuthUnknown
            ? (true, $"{status.ExecutablePath} {status.Version}")
            : (false, status.Message ?? status.Stage.ToString());
    }

    /// <inheritdoc />
    public Task<List<string>> GetAvailableModelsAsync() => Task.FromResult(Models[ProviderName].ToList());

    /// <inheritdoc />
    public bool SupportsVision(string model) => false;

    /// <inheritdoc />
    public async Task<ChatToolUseResponse> ChatWithToolsAsync(ChatToolUseRequest request, CancellationToken ct = default)
    {
        // Resolved on every call and skipping desktop-bundle copies, so a CLI installed after
        // startup is found.
        var executable = SubscriptionCliDiscovery.ResolveExecutable(ProviderName)
            ?? throw new LlmProviderException(ProviderName, LlmFailureCategory.InvalidRequest, "The CLI is not installed.");
        // Only the Base part of a named model reaches the CLI; with no model the CLI gets no model
        // flag.
        var model = request.Options?.OverrideModel is { Length: > 0 } named ? ModelReasoningSelection.Split(named).Base : null;
        var prompt = Prompt(request);
        var (arguments, input) = Invocation(model, prompt);
        // Grok gets no input, so its standard input is not redirected; a timeout surfaces as
        // TimeoutException after the process tree is killed.
        var (exit, output, error) = await SubscriptionCliSetupService.RunAsync(
            executable, arguments, null, TimeSpan.FromSeconds(options.Value.CallTimeoutSeconds), ct, input).ConfigureAwait(false);
        if (exit != 0)
            throw new LlmProviderException(ProviderName, LlmFailureCategory.ServerError, $"exited with {exit}: {error.Trim()}");

        var (text, inputTokens, outputTokens) = ProviderName == "ClaudeCode" ? ClaudeResult(output) : (output.Trim(), 0, 0);
        // With tool calls disabled, the reply is returned as text even if it contains a marker
        // line.
        var call = request.DisableToolCalls ? null : ToolCall(text, request.Tools);
        // A found call drops the reply text, and at most one call is returned per reply.
        return new ChatToolUseResponse
        {
            Text = call is null ? text : null,
            ToolCalls = call is null ? [] : [call],
            StopReason = call is null ? "stop" : "tool_calls",
            Provider = ProviderName,
            Model = model ?? "",
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
        };
    }

    /// <summary>The command line and standard input for one headless call.</summary>
    private (List<string> Arguments, string? Input) Invocation(string? model, string prompt)
    {
        // Example: ClaudeCode with model sonnet runs -p --output-format json --model sonnet with
        // the prompt on standard input; GrokCli with grok-4 runs -p <prompt> -m grok-4 with no
        // input; GeminiCli gets only the model flag.
        List<string> arguments = ProviderName switch
        {
            "ClaudeCode" => ["-p", "--output-format", "json"],
            "CodexCli" => ["exec", "--skip-git-repo-check"],
            "GrokCli" => ["-p", prompt],
            _ => [],
        };
        if (model is not null) arguments.AddRange([ProviderName == "ClaudeCode" ? "--model" : "-m", model]);
        // Appended after the model flag so that it is the last argument.
        if (ProviderName == "CodexCli") arguments.Add("-");
        return (arguments, ProviderName == "GrokCli" ? null : prompt);
    }

    /// <summary>The conversation as one prompt, with the tools and how to call one.</summary>
    private static string Prompt(ChatToolUseRequest request)
    {
        var text = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(request.SystemPrompt)) text.AppendLine(request.SystemPrompt).AppendLine();
        // The tool list is written only when the reply will be scanned for calls, the same
        // condition ChatWithToolsAsync checks.
        if (!request.DisableToolCalls && request.Tools.Count > 0)
        {
            text.AppendLine("You may call one of these tools. To call one, reply with only one line:")
                .AppendLine(ToolCallMarker + "{\"name\": \"<tool>\", \"arguments\": {<arguments>}}");
            foreach (var tool in request.Tools)
                text.AppendLine($"- {tool.Name}: {tool.Description} Input schema: {tool.InputSchema.ToJsonString()}");
            text.AppendLine();
        }

        foreach (var message in request.Messages)
        {
            foreach (var part in message.Parts)
            {
                // Each part becomes one line, and a part of any other type adds an empty line.
                text.AppendLine(part switch
                {
                    TextPart said => $"{message.Role}: {said.Text}",
                    ToolUsePart use => $"{message.Role} called {use.Name} {use.Input.ToJsonString()}",
                    ToolResultPart result => $"Result of {result.ToolUseId}{(result.IsError ? " (error)" : "")}: {result.Content}",
                    _ => "",
                });
            }
        }

        return text.ToString();
    }

    /// <summary>Claude Code's JSON result: its text and token counts.</summary>
    private (string Text, int Input, int Output) ClaudeResult(string output)
    {
        // Output that isn't JSON throws JsonException unwrapped; only a literal null reaches this
        // message.
        var node = JsonNode.Parse(output) ?? throw new LlmProviderException(ProviderName, LlmFailureCategory.ServerError, "The CLI's answer is not JSON.");
        if ((bool?)node["is_error"] == true)
            throw new LlmProviderException(ProviderName, LlmFailureCategory.ServerError, (string?)node["result"] ?? "The CLI reported an error.");
        return ((string?)node["result"] ?? "", (int?)node["usage"]?["input_tokens"] ?? 0, (int?)node["usage"]?["output_tokens"] ?? 0);
    }

    /// <summary>The tool call a reply line asks for, when it names an offered tool.</summary>
    private static ToolUsePart? ToolCall(string text, IReadOnlyList<ChatToolDefinition> tools)
    {
        // Trimming lets an indented line, or one ending in a carriage return, still match.
        foreach (var line in text.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith(ToolCallMarker, StringComparison.Ordinal)))
        {
            try
            {
                var call = JsonNode.Parse(line[ToolCallMarker.Length..]);
                var name = (string?)call?["name"];
                // The name must match an offered tool exactly. Each call gets a fresh id of call_
                // plus 32 hex digits, and a malformed line is skipped for the next one.
                if (name is not null && tools.Any(t => t.Name == name))
                    return new ToolUsePart("call_" + Guid.NewGuid().ToString("N"), name, LlmHttp.Arguments(call!["arguments"]));
            }
            catch (System.Text.Json.JsonException)
            {
            }
        }

        return null;
    }
}
