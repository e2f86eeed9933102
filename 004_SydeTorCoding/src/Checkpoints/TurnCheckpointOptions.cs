namespace SydeTor.Coding.Checkpoints;

/// <summary>
/// Turn-boundary checkpoints (Coding:Checkpoints): a baseline taken before a turn first changes
/// the workspace, and the per-turn audit trail that undo reads.
/// </summary>
public sealed class TurnCheckpointOptions
{
    /// <summary>Whether a pre-mutation baseline is captured for each turn.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>How many turns of audit trail are kept per conversation.</summary>
    public int MaxTurns { get; set; } = 50;
}
