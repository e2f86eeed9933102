namespace SydeTor.Coding.Files;

/// <summary>How a running job changed a file.</summary>
public enum LiveFileChangeKind
{
    /// <summary>The job wrote a file that was not there.</summary>
    Created,

    /// <summary>The job changed an existing file.</summary>
    Updated,

    /// <summary>The job removed the file.</summary>
    Deleted
}

/// <summary>A file the running job changed, as its last successful tool call left it.</summary>
/// <param name="Path">The file, relative to the workspace root when it lies under it.</param>
/// <param name="Kind">How the job changed it.</param>
/// <param name="ChangedUtc">When the tool call that changed it completed.</param>
public sealed record LiveFileChange(string Path, LiveFileChangeKind Kind, DateTime ChangedUtc);
