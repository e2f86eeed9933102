namespace SydeTor.Agent.Continual;

/// <summary>Where one tool call of an attempt stands.</summary>
public enum ContinualToolReceiptState
{
    /// <summary>Recorded before dispatch; its outcome is not known.</summary>
    Present,
    /// <summary>Handed to the tool; its outcome is not known.</summary>
    Dispatched,
    /// <summary>Finished with a recorded result.</summary>
    Completed,
    /// <summary>Alias of <see cref="Completed"/>.</summary>
    Succeeded = Completed,
}

/// <summary>What a tool call may change outside the objective.</summary>
public enum ContinualSideEffectClass
{
    /// <summary>Reads only; safe to repeat.</summary>
    ReadOnly,
    /// <summary>Changes local files or state.</summary>
    LocalWrite,
    /// <summary>Acts on the outside world; never repeated blindly.</summary>
    ExternalAction,
}

/// <summary>A compacted receipt text: the excerpt kept and what the full text was.</summary>
/// <param name="Excerpt">The leading bytes kept, as text.</param>
/// <param name="ByteLength">The UTF-8 length of the full text.</param>
/// <param name="Sha256">The SHA-256 (hex) of the full text.</param>
/// <param name="CompactedAtUtc">When it was compacted.</param>
public sealed record ContinualCompactedText(string Excerpt, long ByteLength, string Sha256, DateTimeOffset CompactedAtUtc);

/// <summary>The durable record of one tool call made by an objective's attempt.</summary>
/// <param name="ObjectiveId">The objective that made the call.</param>
/// <param name="Attempt">The attempt that made it.</param>
/// <param name="Sequence">The objective's event sequence at the call.</param>
/// <param name="ToolCallId">The model's id for the call.</param>
/// <param name="ToolName">The tool called.</param>
/// <param name="State">Where the call stands.</param>
/// <param name="SideEffect">What the call may change.</param>
/// <param name="InputJson">The call's arguments.</param>
/// <param name="Result">The call's result text.</param>
/// <param name="IsError">Whether the result is an error.</param>
/// <param name="StartedAtUtc">When the call was made.</param>
/// <param name="CompletedAtUtc">When it finished.</param>
public sealed record ContinualToolReceipt(
    Guid ObjectiveId,
    int Attempt,
    long Sequence,
    string ToolCallId,
    string ToolName,
    ContinualToolReceiptState State,
    ContinualSideEffectClass SideEffect,
    string? InputJson,
    string? Result,
    bool IsError,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset? CompletedAtUtc = null)
{
    /// <summary>Whether the call was handed to its tool.</summary>
    public bool WasDispatched { get; init; }

    /// <summary>Whether the local process that ran the call finished.</summary>
    public bool LocalProcessCompleted { get; init; }

    /// <summary>How the host settled an uncertain outcome.</summary>
    public ContinualReceiptResolution? HostResolution { get; init; }

    /// <summary>The result after compaction; the full text is then gone.</summary>
    public ContinualCompactedText? CompactedResult { get; init; }

    /// <summary>The input after compaction; the full text is then gone.</summary>
    public ContinualCompactedText? CompactedInput { get; init; }

    /// <summary>How to recover the call's outcome, as JSON.</summary>
    public string? RecoveryJson { get; init; }
}
