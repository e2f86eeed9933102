namespace SydeTor.Coding.Checkpoints;

/// <summary>
/// The outcome of <see cref="TurnCheckpointService.BeginAsync"/>: the checkpoint, or why the turn
/// has none. <see cref="NotARepository"/> marks the one limit that holds for every turn of the
/// workspace, so callers need not repeat it.
/// </summary>
public sealed record TurnCheckpointStart(TurnCheckpoint? Checkpoint, bool NotARepository, string? UnavailableReason);
