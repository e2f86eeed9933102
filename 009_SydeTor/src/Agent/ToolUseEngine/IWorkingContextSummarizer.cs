using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>Condenses a conversation's working history into fewer messages that a model is sent instead.</summary>
public interface IWorkingContextSummarizer
{
    /// <summary>The compacted history; the history itself when there is nothing to condense.</summary>
    Task<IReadOnlyList<ChatMessage>> SummarizeAsync(IReadOnlyList<ChatMessage> history, CancellationToken ct = default);
}
