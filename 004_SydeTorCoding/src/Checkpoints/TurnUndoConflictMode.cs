namespace SydeTor.Coding.Checkpoints;

/// <summary>What an undo does with files that changed since the turn.</summary>
public enum TurnUndoConflictMode
{
    /// <summary>Change nothing and answer with the preview.</summary>
    Fail,

    /// <summary>Keep the changed files as they are and take back the others.</summary>
    Skip,

    /// <summary>Take back every file; the replaced content is saved in git first.</summary>
    Overwrite,

    /// <summary>The name some views give <see cref="Fail"/>.</summary>
    Abort = Fail,

    /// <summary>The name some views give <see cref="Skip"/>.</summary>
    Keep = Skip,

    /// <summary>The name some views give <see cref="Overwrite"/>.</summary>
    ForceOverwrite = Overwrite,
}
