namespace SydeTor.Chat.Components;

/// <summary>Presentation-only state of one side's structured review of a file.</summary>
/// <param name="HasCurrentRevision">Whether the shown state belongs to the file's current revision.</param>
/// <param name="Viewed">Whether the file is marked viewed at this revision.</param>
/// <param name="CanChangeViewed">Whether the viewed mark can be toggled now.</param>
/// <param name="Freshness">Whether the latest run still matches the file.</param>
/// <param name="LatestRun">The latest review run, if any.</param>
public sealed record ReviewFindingsView(
    bool HasCurrentRevision,
    bool Viewed,
    bool CanChangeViewed,
    ReviewFindingsFreshness Freshness,
    ReviewFindingsRunView? LatestRun);
