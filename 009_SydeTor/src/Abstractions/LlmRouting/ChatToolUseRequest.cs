namespace SydeTor.Abstractions.LlmRouting;

/// <summary>One model call: the conversation so far and the tools the model may call.</summary>
public sealed class ChatToolUseRequest
{
    /// <summary>Routing and sampling choices; null leaves them to the router.</summary>
    public LlmRouterOptions? Options { get; init; }

    /// <summary>System instructions, sent ahead of the messages.</summary>
    public string? SystemPrompt { get; init; }

    /// <summary>The conversation, oldest first.</summary>
    public IReadOnlyList<ChatMessage> Messages { get; init; } = [];

    /// <summary>The tools the model may call.</summary>
    public IReadOnlyList<ChatToolDefinition> Tools { get; init; } = [];

    /// <summary>When true the model must answer in text; no tools are sent.</summary>
    public bool DisableToolCalls { get; init; }
}
