namespace SydeTor.Coding.Checkpoints;

/// <summary>
/// An undo preview or the outcome of an undo: the files the turn changed and, per file, what was
/// or would be done with it.
/// </summary>
public sealed record TurnUndoResult
{
    public required TurnUndoStatus Status { get; init; }

    /// <summary>One line for the user.</summary>
    public required string Summary { get; init; }

    /// <summary>Every file the turn changed.</summary>
    public IReadOnlyList<TurnFileChange> Changes { get; init; } = [];

    /// <summary>Files that changed again since the turn.</summary>
    public IReadOnlyList<string> Conflicts { get; init; } = [];

    /// <summary>Files already back to their pre-turn content.</summary>
    public IReadOnlyList<string> AlreadyRestored { get; init; } = [];

    /// <summary>Files written back with their pre-turn content.</summary>
    public IReadOnlyList<string> Restored { get; init; } = [];

    /// <summary>Files the turn created, deleted by the undo.</summary>
    public IReadOnlyList<string> Deleted { get; init; } = [];

    /// <summary>Files left as they are because they changed since the turn.</summary>
    public IReadOnlyList<string> Kept { get; init; } = [];

    /// <summary>The git ref that holds the content an overwrite replaced, when it replaced any.</summary>
    public string? BackupRef { get; init; }
}
