namespace SydeTor.Coding.Engagement;

/// <summary>
/// What a finished turn showed about itself: whether it completed, was stopped or failed, whether a work
/// tool succeeded, its journal was saved and its acceptance checks passed.
/// </summary>
public sealed record CodingCompletionEvidence
{
    public bool Completed { get; init; }
    public bool Cancelled { get; init; }
    public bool HasError { get; init; }

    /// <summary>Whether at least one tool that changes the workspace succeeded during the turn.</summary>
    public bool SuccessfulWorkTool { get; init; }

    /// <summary>Whether the turn's saved job was written after it ended.</summary>
    public bool JournalSaved { get; init; }

    public bool AcceptancePassed { get; init; }
    public bool AcceptanceFailed { get; init; }
}
