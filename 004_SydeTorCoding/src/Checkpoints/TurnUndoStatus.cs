namespace SydeTor.Coding.Checkpoints;

/// <summary>The state of an undo preview or an undo.</summary>
public enum TurnUndoStatus
{
    /// <summary>The preview found files to take back and none changed since the turn.</summary>
    Ready,

    /// <summary>Some files changed since the turn; nothing was written, a choice is needed.</summary>
    Conflicted,

    /// <summary>Every file the turn changed is back to its pre-turn content.</summary>
    Undone,

    /// <summary>Files that changed since the turn were kept; the others were taken back.</summary>
    Partial,

    /// <summary>The files are already as they were before the turn.</summary>
    NothingToUndo,

    /// <summary>This turn has no stored checkpoint, or undo is not offered here.</summary>
    Unavailable,

    /// <summary>git or the file system failed.</summary>
    Failed,

    /// <summary>The name some views give <see cref="Conflicted"/>: an undo that answered with a
    /// fresh preview instead of changing files.</summary>
    Preview = Conflicted,

    /// <summary>The name some views give <see cref="Conflicted"/>.</summary>
    ConflictsPresent = Conflicted,

    /// <summary>The name some views give <see cref="Conflicted"/>.</summary>
    NeedsConfirmation = Conflicted,

    /// <summary>The name some views give <see cref="NothingToUndo"/>.</summary>
    NothingToChange = NothingToUndo,

    /// <summary>The name some views give <see cref="Unavailable"/>.</summary>
    Unsupported = Unavailable,

    /// <summary>The name some views give <see cref="Failed"/>.</summary>
    TooLarge = Failed,
}
