namespace SydeTor.Agent.ToolUseEngine;

/// <summary>Whether a checkpoint was found and may be used.</summary>
public enum WorkingContextLoadStatus
{
    Missing,
    Loaded,
    Rejected
}

/// <summary>
/// The outcome of loading a checkpoint. <paramref name="Generation"/> is the stored generation,
/// reported with a rejection or a deletion too, so the next save can follow it.
/// </summary>
public sealed record WorkingContextLoadResult(
    WorkingContextLoadStatus Status,
    WorkingContextCheckpoint? Checkpoint = null,
    string? CheckpointReason = null,
    long Generation = 0);
