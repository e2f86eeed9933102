namespace SydeTor.Coding.Checkpoints;

/// <summary>How a turn changed one file.</summary>
public enum TurnFileChangeKind
{
    Created,
    Modified,
    Deleted,

    /// <summary>The name some views give <see cref="Created"/>.</summary>
    Added = Created,
}
