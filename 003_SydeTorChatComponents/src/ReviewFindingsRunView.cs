namespace SydeTor.Chat.Components;

/// <summary>One review run: the analyzed revision, its diff coverage and each reviewer's opinion.</summary>
/// <param name="SourceRevision">A description of the analyzed revision.</param>
/// <param name="HunkCount">Hunks sent for review; zero when coverage is unknown.</param>
/// <param name="LineCount">Diff lines sent for review.</param>
/// <param name="Opinions">The primary opinion, then the second one if it was asked for.</param>
public sealed record ReviewFindingsRunView(
    string SourceRevision,
    int HunkCount,
    int LineCount,
    IReadOnlyList<ReviewOpinionView> Opinions);
