namespace SydeTor.Coding.Review;

/// <summary>One hunk of a reviewed diff.</summary>
/// <param name="Id">Stable for the same hunk text: a command names the hunk by it.</param>
/// <param name="Text">The hunk, from its <c>@@</c> line.</param>
public sealed record GitReviewHunk(string Id, string Text);

/// <summary>One side (staged or unstaged) of a reviewed file's change.</summary>
/// <param name="Side">Which side this is.</param>
/// <param name="Text">The unified diff of the side; empty when the side has no change.</param>
/// <param name="Hunks">Its hunks; none when the diff has no text hunks.</param>
/// <param name="Actions">What can be done with the side's change.</param>
/// <param name="Truncated">True when the diff was cut at the size limit.</param>
/// <param name="Limitation">Why the side's diff cannot be shown or acted on hunk by hunk, when it cannot.</param>
/// <param name="CanApplyHunks">Whether the actions may name single hunks.</param>
public sealed record GitReviewDiff(
    GitReviewSide Side,
    string Text,
    IReadOnlyList<GitReviewHunk> Hunks,
    IReadOnlyList<GitReviewAction> Actions,
    bool Truncated,
    string? Limitation,
    bool CanApplyHunks);
