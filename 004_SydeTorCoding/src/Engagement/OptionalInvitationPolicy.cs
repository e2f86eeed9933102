namespace SydeTor.Coding.Engagement;

/// <summary>
/// When the optional invitation (star the repository) may be offered: only after a turn that really
/// finished useful work, never once dismissed, and never while the person is busy.
/// </summary>
public static class OptionalInvitationPolicy
{
    /// <summary>
    /// A turn qualifies when it completed without cancellation or error, a work tool succeeded, its
    /// journal was saved and no acceptance check failed.
    /// </summary>
    public static bool Qualifies(CodingCompletionEvidence evidence)
        => evidence is { Completed: true, Cancelled: false, HasError: false, SuccessfulWorkTool: true, JournalSaved: true, AcceptanceFailed: false };

    /// <summary>Shown only when eligible, not dismissed and not busy.</summary>
    public static bool ShouldShow(bool eligible, bool dismissed, bool busy) => eligible && !dismissed && !busy;
}
