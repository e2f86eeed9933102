using SydeTor.Agent.Runtime;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>A turn began compacting the conversation's working history.</summary>
public sealed record WorkingContextCompactionStarted(string TurnId, WorkingContextCompactionReason Reason) : TurnEvent(TurnId);

/// <summary>
/// The compaction finished: whether it replaced any history, and the history's size in characters
/// before and after.
/// </summary>
public sealed record WorkingContextCompactionCompleted(
    string TurnId,
    WorkingContextCompactionReason Reason,
    bool Applied,
    long OriginalCharacters,
    long CompactedCharacters) : TurnEvent(TurnId);
