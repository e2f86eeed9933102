namespace SydeTor.Coding.Checkpoints;

/// <summary>
/// The baseline a turn took before it ran: the repository it belongs to and the git commit that
/// holds the working tree as it was. <see cref="TurnCheckpointService.CompleteAsync"/> turns it
/// into a <see cref="TurnCheckpointRecord"/>.
/// </summary>
public sealed record TurnCheckpoint(
    string RepositoryRoot,
    string ConversationId,
    string CheckpointId,
    string BaselineCommit,
    string? Head);
