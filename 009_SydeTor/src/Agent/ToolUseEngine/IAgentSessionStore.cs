using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>The provider-facing transcript of each conversation: the messages a model is sent again next turn.</summary>
public interface IAgentSessionStore
{
    /// <summary>The conversation's messages in order; empty when it has none.</summary>
    Task<List<ChatMessage>> LoadAsync(string conversationId, CancellationToken ct = default);

    Task AppendAsync(string conversationId, ChatMessage message, CancellationToken ct = default);
    Task AppendRangeAsync(string conversationId, IReadOnlyList<ChatMessage> messages, CancellationToken ct = default);

    /// <summary>Drops the whole transcript.</summary>
    Task ClearAsync(string conversationId);
}
