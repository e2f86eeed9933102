namespace SydeTor.Coding.Ide;

/// <summary>
/// A file an editor is asked to open, optionally at a 1-based line and column. A relative
/// <paramref name="Path"/> is taken against the repository the open names.
/// </summary>
public sealed record EditorTarget(string Path, int? Line = null, int? Column = null, string? Label = null)
{
    /// <summary>What a menu shows for the target: the given label, else the file name with its line.</summary>
    public string Label { get; init; } = Label ?? System.IO.Path.GetFileName(Path) + (Line is int line ? ":" + line : "");
}
