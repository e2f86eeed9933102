namespace SydeTor.Coding.Checkpoints;

/// <summary>
/// What a finished turn changed, by comparison of its baseline with the working tree after it.
/// A turn whose changes could not be recorded carries <see cref="UnavailableReason"/> and no
/// changes.
/// </summary>
public sealed record TurnCheckpointRecord(
    string CheckpointId,
    string RepositoryRoot,
    IReadOnlyList<TurnFileChange> Changes,
    bool HeadMoved,
    string? UnavailableReason = null);
