namespace SydeTor.Chat.Components;

public sealed record ChangedFile(string Path, string Status, string? OriginalPath = null)
{
    public string Kind =>
        (Status ?? "").Trim() switch
        {
            var s when s.Contains('?') || s.Contains('A') => "add",
            var s when s.Contains('D') => "del",
            _ => "mod",
        };

    /// <summary>The checkout the file is in; empty when the source names none.</summary>
    public string RepositoryRoot { get; init; } = "";

    /// <summary>The file's path inside <see cref="RepositoryRoot"/>.</summary>
    public string RelativePath => Path;

    /// <summary>SHA-256 of the file's committed bytes (HEAD); null for a new file.</summary>
    public string? PreviousSha256 { get; init; }

    /// <summary>SHA-256 of the file's bytes in the working tree; null for a deleted file.</summary>
    public string? Sha256 { get; init; }
}
