/*
 * Turns composer text that begins with the /bug command into a saved backlog bug item and reports
 * the result as a UserBugIntakeResult. SubmitAsync checks IsCommand, trims the description and
 * sends it to the caller's automatic reporter, or to the reporter built in the constructor when
 * none is given. ShouldClearDraft lets the caller clear the composer only if the draft is
 * unchanged since the report was admitted.
 */
using SydeTor.Coding.SelfImprovement;

namespace MileVan.App.Services;

/// <summary>
/// Owns the user /bug contract below the Blazor surface: the command is exact,
/// whitespace-only descriptions are rejected, and the reporter is asked for the
/// persistent backlog item before a composer clears.
/// </summary>
internal sealed record UserBugIntakeResult(UserBugIntakeOutcome Outcome, SelfImprovementItem? Item, string? Message)
{
    public static UserBugIntakeResult NotHandled { get; } = new(UserBugIntakeOutcome.NotHandled, null, null);
}

internal sealed class UserBugIntake
{
    private readonly SelfImprovementReporter _releaseReporter;
    public UserBugIntake(ISelfImprovementBacklog backlog, Func<SelfImprovementOptions> options) =>
        _releaseReporter = new SelfImprovementReporter(backlog, options);

    /// <summary>
    /// "/bug x" and "/BUG" match, but "/bugs" fails because character 4 is not whitespace; the
    /// length test comes first, so text[4] is never out of range.
    /// </summary>
    public static bool IsCommand(string text) =>
        text.StartsWith("/bug", StringComparison.OrdinalIgnoreCase) &&
        (text.Length == 4 || char.IsWhiteSpace(text[4]));

    /// <summary>
    /// The comparison is ordinal, so any edit, even a change of case, keeps the draft.
    /// </summary>
    public static bool ShouldClearDraft(string draftAtAdmission, string currentDraft) =>
        string.Equals(draftAtAdmission, currentDraft, StringComparison.Ordinal);

    public async Task<UserBugIntakeResult> SubmitAsync(
        SelfImprovementReporter? automaticReporter,
        string text,
        string conversationId,
        CancellationToken ct = default)
    {
        if (!IsCommand(text)) return UserBugIntakeResult.NotHandled;
        // "/bug   x  " gives "x", while a bare "/bug" or "/bug   " gives an empty body.
        var body = text.Length == 4 ? "" : text[4..].Trim();
        if (body.Length == 0)
            return new UserBugIntakeResult(UserBugIntakeOutcome.MissingDescription, null, "Describe the problem after /bug. Your draft was kept.");
        try
        {
            var item = await (automaticReporter ?? _releaseReporter).SubmitBugAsync(body, conversationId, ct);
            return new UserBugIntakeResult(UserBugIntakeOutcome.Saved, item, null);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            // Only argument and invalid-operation failures become Failed; any other exception
            // reaches the caller.
            return new UserBugIntakeResult(UserBugIntakeOutcome.Failed, null, "Bug report was not saved. Your draft was kept. " + e.Message);
        }
    }
}
