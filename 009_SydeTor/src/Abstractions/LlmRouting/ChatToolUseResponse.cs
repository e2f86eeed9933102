namespace SydeTor.Abstractions.LlmRouting;

/// <summary>A model's answer: its text, the tools it called, and what the call cost.</summary>
public sealed class ChatToolUseResponse
{
    /// <summary>The answer's text, or null when the model only called tools.</summary>
    public string? Text { get; init; }

    /// <summary>The model's reasoning, where the provider returns it apart from the answer.</summary>
    public string? Reasoning { get; init; }

    /// <summary>The tool calls, in the order the model made them.</summary>
    public IReadOnlyList<ToolUsePart> ToolCalls { get; init; } = [];

    /// <summary>Why the model stopped, as the provider says it (e.g. stop, tool_calls, length).</summary>
    public string? StopReason { get; init; }

    /// <summary>The provider that answered.</summary>
    public string Provider { get; init; } = "";

    /// <summary>The model that answered.</summary>
    public string Model { get; init; } = "";

    /// <summary>Input tokens the provider counted.</summary>
    public int InputTokens { get; init; }

    /// <summary>Output tokens the provider counted.</summary>
    public int OutputTokens { get; init; }

    /// <summary>The assistant message to append to the conversation: reasoning, text, then tool calls.</summary>
    public ChatMessage ToMessage()
    {
        var parts = new List<ChatContentPart>();
        if (!string.IsNullOrEmpty(Reasoning)) parts.Add(new ReasoningPart(Reasoning));
        if (!string.IsNullOrEmpty(Text)) parts.Add(new TextPart(Text));
        parts.AddRange(ToolCalls);
        return new ChatMessage(ChatRole.Assistant, parts);
    }
}
