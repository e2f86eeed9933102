namespace SydeTor.Coding.Ide;

/// <summary>
/// The editor document a turn works on: the selected text and where the selection starts and
/// ends (line and column).
/// </summary>
public sealed record IdeDocumentContext
{
    public required string SelectionText { get; init; }

    public int StartLine { get; init; }

    public int StartColumn { get; init; }

    public int EndLine { get; init; }

    public int EndColumn { get; init; }
}
