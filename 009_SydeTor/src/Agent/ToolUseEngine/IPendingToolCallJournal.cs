namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// The durable record of each conversation's requested tool calls that never got a result, so an
/// interrupted turn can tell which calls may already have acted.
/// </summary>
public interface IPendingToolCallJournal
{
    Task RecordRequestedAsync(string conversationId, IReadOnlyList<PendingToolCall> calls, CancellationToken ct = default);

    /// <summary>Marks the call as started; the journal stamps the time.</summary>
    Task RecordStartedAsync(string conversationId, string callId, CancellationToken ct = default);

    /// <summary>The pending calls in the order they were first recorded.</summary>
    Task<IReadOnlyList<PendingToolCall>> LoadAsync(string conversationId, CancellationToken ct = default);

    /// <summary>Forgets every pending call of the conversation, once their results are known.</summary>
    Task ClearAsync(string conversationId, CancellationToken ct = default);
}
