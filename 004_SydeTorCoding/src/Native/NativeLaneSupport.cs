using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using SydeTor.Agent.Runtime;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Coding.Routing;
using SydeTor.Secrets;
using A = SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Coding.Native;

/// <summary>
/// What native lanes share: the launch (start info, environment, MCP wiring), the prompt and
/// transcript, lane state, and reading a CLI's failures.
/// </summary>
internal static class NativeLaneSupport
{
    /// <summary>Tells host tools started by the CLI which agent surface they serve.</summary>
    public const string AgentSurfaceEnvironmentVariable = "MILEVAN_AGENT_SURFACE";

    /// <summary>Carries the task run a turn belongs to into the CLI's environment.</summary>
    public const string TaskRunIdEnvironmentVariable = "MILEVAN_TASK_RUN_ID";

    /// <summary>The conversation the repository MCP server's host tools bind to.</summary>
    public const string ConversationIdEnvironmentVariable = "MILEVAN_CONVERSATION_ID";

    /// <summary>Transcript entries already written, per transcript list of a running turn.</summary>
    private static readonly ConditionalWeakTable<List<A.ChatMessage>, StrongBox<int>> Written = new();

    /// <summary>The content of the turn's user message: the text of its new messages.</summary>
    public static Task<IReadOnlyList<A.ChatContentPart>> ComposeTurnPartsAsync(IConversationStore conversations, NativeLaneTurn turn)
    {
        IReadOnlyList<A.ChatContentPart> parts = NewMessages(turn)
            .SelectMany(m => m.Parts)
            .Where(p => p is A.TextPart or A.ImagePart)
            .ToList();
        return Task.FromResult(parts.Count > 0 ? parts : [new A.TextPart("")]);
    }

    /// <summary>
    /// The prompt sent on stdin. A resumed provider thread already holds the conversation, so it gets
    /// the follow-up head and the new message; a fresh thread also gets the conversation so far.
    /// </summary>
    public static Task<string> BuildAgentPromptAsync(
        IConversationStore conversations, NativeLaneTurn turn, NativeAgentOptions native, PromptKind kind,
        bool resuming, int persistedCount, string followUpHead)
    {
        var text = new StringBuilder();
        if (native.McpServerUnavailableReason is { Length: > 0 } unavailable)
            text.Append("The repository's MileVan tools are not attached: ").AppendLine(unavailable).AppendLine();
        var newText = Render(NewMessages(turn));
        if (resuming)
        {
            text.AppendLine(followUpHead).AppendLine().Append(newText);
            return Task.FromResult(text.ToString());
        }

        var earlier = turn.Messages.Take(turn.Messages.Count - Math.Min(turn.NewMessageCount, turn.Messages.Count)).ToList();
        if (earlier.Count > 0)
            text.AppendLine("Conversation so far:").AppendLine(Render(earlier)).AppendLine().AppendLine("New message:");
        text.Append(newText);
        return Task.FromResult(text.ToString());
    }

    /// <summary>A lane-state value the conversation keeps (for example the provider's thread id), or null.</summary>
    public static async Task<string?> ReadStateAsync(IConversationStore conversations, string conversationId, string key, CancellationToken ct)
    {
        var state = await conversations.GetStateAsync(conversationId, ct).ConfigureAwait(false);
        return state.TryGetValue(key, out var value) ? value?.ToString() : null;
    }

    /// <summary>Stores a lane-state value; a failure is logged, because the turn itself went on.</summary>
    public static async Task WriteStateAsync(
        IConversationStore conversations, ILogger logger, string conversationId, string key, string value, CancellationToken ct)
    {
        try
        {
            await conversations.UpdateStateAsync(conversationId, new Dictionary<string, object?> { [key] = value }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning("Could not save lane state {Key} for {Conversation} ({Error}).", key, conversationId, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Appends the transcript entries not yet written to the session store and returns
    /// <paramref name="persistedCount"/> plus those entries.
    /// </summary>
    public static async Task<int> FlushAsync(
        IAgentSessionStore sessions, string conversationId, List<A.ChatMessage> transcript, int persistedCount, CancellationToken ct)
    {
        var written = Written.GetOrCreateValue(transcript);
        if (written.Value >= transcript.Count)
            return persistedCount;
        var pending = transcript.Skip(written.Value).ToList();
        await sessions.AppendRangeAsync(conversationId, pending, ct).ConfigureAwait(false);
        written.Value = transcript.Count;
        return persistedCount + pending.Count;
    }

    /// <summary>A start info for the CLI in <paramref name="root"/>, every stream redirected as UTF-8.</summary>
    public static ProcessStartInfo TurnStartInfo(string executable, IEnumerable<string> arguments, string root)
    {
        var start = new ProcessStartInfo(executable)
        {
            WorkingDirectory = root,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        return start;
    }

    /// <summary>
    /// The start info as launched: a Windows command shim (<c>.cmd</c>) runs through cmd.exe, which
    /// is the only way it starts without a shell.
    /// </summary>
    public static ProcessStartInfo ForLaunch(ProcessStartInfo start)
    {
        if (!OperatingSystem.IsWindows() || !start.FileName.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase))
            return start;
        var arguments = start.ArgumentList.ToList();
        start.ArgumentList.Clear();
        start.ArgumentList.Add("/d");
        start.ArgumentList.Add("/c");
        start.ArgumentList.Add(start.FileName);
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        start.FileName = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
        return start;
    }

    /// <summary>Removes provider API keys, so the CLI uses its own sign-in and never the host's keys.</summary>
    public static void ScrubApiKeys(System.Collections.Specialized.StringDictionary environment)
    {
        foreach (var key in environment.Keys.Cast<string>().ToList())
        {
            if (key.EndsWith("_API_KEY", StringComparison.OrdinalIgnoreCase)
                || key.EndsWith("_AUTH_TOKEN", StringComparison.OrdinalIgnoreCase))
                environment.Remove(key);
        }
    }

    /// <summary>
    /// Puts the bearer tokens of the HTTP MCP servers into the CLI's environment under the names
    /// they reference, and returns a notice for each server that cannot be attached. A confined
    /// launch attaches no server and needs none.
    /// </summary>
    public static async Task<IReadOnlyList<string>> PrepareHttpEnvironmentAsync(
        ProcessStartInfo start, NativeAgentOptions native, bool confined, ISecretVault? vault, CancellationToken ct)
    {
        if (confined)
            return [];
        var notices = new List<string>();
        foreach (var server in Servers(native.McpServer, native.ExternalMcpServers).Where(s => s.Url is not null))
        {
            if (McpHttpLaunch.ValidationProblem(server) is { } problem)
            {
                notices.Add($"MCP server {server.ServerName} is not attached: {problem}");
                continue;
            }
            if (server.BearerTokenReference is not { } reference)
                continue;
            if (await McpHttpLaunch.ResolveBearerAsync(server, vault, ct).ConfigureAwait(false) is { } bearer)
                start.Environment[reference] = bearer;
            else
                notices.Add($"MCP server {server.ServerName} has no value for {reference}; it will refuse the agent.");
        }
        return notices;
    }

    /// <summary>
    /// The <c>-c mcp_servers...</c> overrides that attach the repository MCP server and the external
    /// ones. The repository server learns the conversation, and the host tool bridge's endpoint when
    /// there is one, through its environment.
    /// </summary>
    public static IEnumerable<string> CodexMcpOverrides(
        McpServerLaunch? server, string root, IReadOnlyList<McpServerLaunch> externals, string conversationId,
        string? hostToolsEndpoint = null)
    {
        var arguments = new List<string>();
        foreach (var launch in Servers(server, externals).Where(s => s.IsConfigured))
        {
            var key = "mcp_servers." + TomlKey(launch.ServerName);
            if (launch.Url is { } url)
            {
                arguments.AddRange(["-c", $"{key}.url={Toml(url)}"]);
                if (launch.BearerTokenReference is { } reference)
                    arguments.AddRange(["-c", $"{key}.bearer_token_env_var={Toml(reference)}"]);
                continue;
            }

            var command = launch.Command!;
            if (!Path.IsPathRooted(command) && File.Exists(Path.Combine(root, command)))
                command = Path.GetFullPath(Path.Combine(root, command));
            arguments.AddRange(["-c", $"{key}.command={Toml(command)}"]);
            arguments.AddRange(["-c", $"{key}.args=[{string.Join(", ", launch.Arguments.Select(Toml))}]"]);
            var environment = new Dictionary<string, string>(launch.Environment, StringComparer.Ordinal);
            if (ReferenceEquals(launch, server))
            {
                environment[ConversationIdEnvironmentVariable] = conversationId;
                if (hostToolsEndpoint is not null)
                    environment[HostToolBridgeBroker.PipeEnvironmentVariable] = hostToolsEndpoint;
            }
            if (environment.Count > 0)
                arguments.AddRange(["-c", $"{key}.env={{ {string.Join(", ", environment.Select(e => TomlKey(e.Key) + " = " + Toml(e.Value)))} }}"]);
        }
        return arguments;
    }

    /// <summary>
    /// One sentence on what an unconfined Codex reaches: the checkout without its own sandbox, and
    /// which MCP servers and connectors are attached.
    /// </summary>
    public static string? DescribeCodexReach(
        McpServerLaunch? server, IReadOnlyList<McpServerLaunch> externals, string root, bool allowConnectors)
    {
        var attached = Servers(server, externals).Where(s => s.IsConfigured).Select(s => s.ServerName).ToList();
        return $"Codex runs without its own sandbox in {root}; "
            + (attached.Count == 0 ? "no MCP server is attached" : "MCP servers: " + string.Join(", ", attached))
            + (allowConnectors ? "; app connectors are on." : "; app connectors are off.");
    }

    /// <summary>A stable key for the turn's workload: the checkout and conversation, hashed.</summary>
    public static string WorkloadKey(string root, string conversationId) =>
        "native-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root + "\n" + conversationId)))[..16].ToLowerInvariant();

    /// <summary>True for a stderr line that reports an MCP server problem.</summary>
    public static bool IsMcpDiagnostic(string line) =>
        line.Contains("mcp", StringComparison.OrdinalIgnoreCase)
        && (line.Contains("error", StringComparison.OrdinalIgnoreCase)
            || line.Contains("fail", StringComparison.OrdinalIgnoreCase)
            || line.Contains("warn", StringComparison.OrdinalIgnoreCase));

    /// <summary>A notice from a diagnostic line: the prefix and the trimmed line, bounded.</summary>
    public static string DiagnosticNotice(string prefix, string line, int max) => prefix + Truncate(line.Trim(), max);

    /// <summary>The text cut to <paramref name="max"/> characters, marked when cut.</summary>
    public static string Truncate(string text, int max) => text.Length <= max ? text : text[..max] + "…";

    /// <summary>A usage event from a CLI's usage object (<c>input_tokens</c>, <c>output_tokens</c>).</summary>
    public static TurnEvent Usage(string turnId, string provider, string model, JsonObject usage) =>
        new TurnUsageReported(turnId, provider, model,
            (long?)usage["input_tokens"] ?? 0,
            (long?)usage["output_tokens"] ?? 0);

    /// <summary>
    /// A tool receipt safe to keep: values under secret-looking keys are masked and long strings cut.
    /// </summary>
    public static JsonNode? SanitizeReceipt(JsonNode? node) => node switch
    {
        null => null,
        JsonObject obj => new JsonObject(obj.Select(p => KeyValuePair.Create(p.Key,
            IsSecretKey(p.Key) ? (JsonNode?)JsonValue.Create("[redacted]") : SanitizeReceipt(p.Value)))),
        JsonArray array => new JsonArray(array.Select(SanitizeReceipt).ToArray()),
        JsonValue value when value.TryGetValue<string>(out var text) => JsonValue.Create(Truncate(text, 8_000)),
        _ => node.DeepClone()
    };

    /// <summary>What kind of failure a CLI's message or exit output describes.</summary>
    public static A.LlmFailureCategory ClassifyCliFailure(string text)
    {
        bool Has(params string[] words) => words.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
        if (Has("401", "unauthorized", "not logged in", "login", "authentication", "api key"))
            return A.LlmFailureCategory.Authentication;
        if (Has("quota", "usage limit", "insufficient credit", "billing"))
            return A.LlmFailureCategory.QuotaExceeded;
        if (Has("429", "rate limit", "too many requests"))
            return A.LlmFailureCategory.RateLimited;
        if (Has("model_not_found", "unknown model", "model not found", "does not exist"))
            return A.LlmFailureCategory.ModelNotFound;
        if (Has("context length", "context window", "too long", "maximum context"))
            return A.LlmFailureCategory.ContextTooLong;
        if (Has("timed out", "timeout"))
            return A.LlmFailureCategory.Timeout;
        if (Has("network", "connection", "dns", "unreachable", "econnrefused"))
            return A.LlmFailureCategory.Network;
        if (Has("500", "502", "503", "server error", "overloaded"))
            return A.LlmFailureCategory.ServerError;
        if (Has("400", "invalid request", "bad request"))
            return A.LlmFailureCategory.InvalidRequest;
        return A.LlmFailureCategory.Unknown;
    }

    /// <summary>Whether a failure of this kind may pass on a retry.</summary>
    public static A.LlmFailureRetryability RetryabilityFor(A.LlmFailureCategory category) => category switch
    {
        A.LlmFailureCategory.Network or A.LlmFailureCategory.ServerError or A.LlmFailureCategory.Timeout
            => A.LlmFailureRetryability.Retryable,
        A.LlmFailureCategory.RateLimited => A.LlmFailureRetryability.RetryAfterDelay,
        _ => A.LlmFailureRetryability.NotRetryable
    };

    /// <summary>What the person can do about a failure of this kind, or null when nothing specific helps.</summary>
    public static string? Remediation(A.LlmFailureCategory? category) => category switch
    {
        A.LlmFailureCategory.Authentication => "Sign in to the CLI in a terminal (for example `codex login`), then try again.",
        A.LlmFailureCategory.QuotaExceeded => "The subscription's usage limit is reached; wait for it to reset or choose another lane.",
        A.LlmFailureCategory.RateLimited => "The provider is limiting requests; try again in a moment.",
        A.LlmFailureCategory.ModelNotFound => "Choose a model the CLI offers, or leave the model empty to use its default.",
        A.LlmFailureCategory.ContextTooLong => "Start a new conversation or compact this one, then try again.",
        A.LlmFailureCategory.Network => "Check the network connection, then try again.",
        _ => null
    };

    /// <summary>A TOML basic string holding <paramref name="value"/>.</summary>
    public static string Toml(string value)
    {
        var text = new StringBuilder("\"");
        foreach (var c in value)
        {
            text.Append(c switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                _ when char.IsControl(c) => $"\\u{(int)c:X4}",
                _ => c.ToString()
            });
        }
        return text.Append('"').ToString();
    }

    private static string TomlKey(string key) =>
        key.Length > 0 && key.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-') ? key : Toml(key);

    private static bool IsSecretKey(string key) =>
        new[] { "token", "secret", "password", "authorization", "api_key", "apikey", "cookie" }
            .Any(word => key.Contains(word, StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<McpServerLaunch> Servers(McpServerLaunch? server, IReadOnlyList<McpServerLaunch> externals) =>
        server is null ? externals : externals.Prepend(server);

    private static IEnumerable<A.ChatMessage> NewMessages(NativeLaneTurn turn) =>
        turn.Messages.Skip(Math.Max(0, turn.Messages.Count - turn.NewMessageCount));

    private static string Render(IEnumerable<A.ChatMessage> messages) => string.Join("\n\n", messages
        .Select(m => (m.Role, Text: string.Concat(m.Parts.OfType<A.TextPart>().Select(p => p.Text))))
        .Where(m => m.Text.Length > 0)
        .Select(m => m.Role == A.ChatRole.User ? m.Text : $"[{m.Role.ToString().ToLowerInvariant()}] {m.Text}"));
}
