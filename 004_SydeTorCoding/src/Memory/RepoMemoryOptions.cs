namespace SydeTor.Coding.Memory;

/// <summary>
/// Model-initiated repo-scoped memory (Coding:RepoMemory). Off by default; when on, the model may
/// propose entries for the repository's instruction file, and nothing lands unreviewed.
/// </summary>
public sealed class RepoMemoryOptions
{
    /// <summary>The explicit host switch; nothing is proposed or applied while false.</summary>
    public bool Enabled { get; set; }

    /// <summary>Repository-relative file accepted entries are appended to.</summary>
    public string FileName { get; set; } = "AGENTS.md";

    /// <summary>Upper bound on one entry's text, in characters.</summary>
    public int MaxEntryCharacters { get; set; } = 2_000;
}
