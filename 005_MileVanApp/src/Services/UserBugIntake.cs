/*
 * Handles the /bug composer command. SubmitAsync ignores other text, rejects an empty description
 * and saves the rest through a reporter, turning argument and state failures into a Failed result
 * while the draft is kept. ShouldClearDraft lets the caller keep a draft the user edited after
 * submitting.
 */
using SydeTor.Coding.SelfImprovement;

namespace MileVan.App.Services;

internal sealed class UserBugIntake
{
    private readonly SelfImprovementReporter _releaseReporter;

    public UserBugIntake(
        ISelfImprovementBacklog backlog,
        Func<SelfImprovementOptions> options) =>
        _releaseReporter = new SelfImprovementReporter(backlog, options);

    /// <summary>
    /// Case-insensitive and needs a word boundary: "/bug", "/BUG crash" and "/bug\tx" match, but
    /// "/bugs" does not.
    /// </summary>
    public static bool IsCommand(string text) =>
        text.StartsWith("/bug", StringComparison.OrdinalIgnoreCase) &&
        (text.Length == 4 || char.IsWhiteSpace(text[4]));

    public static bool ShouldClearDraft(string draftAtAdmission, string currentDraft) =>
        string.Equals(draftAtAdmission, currentDraft, StringComparison.Ordinal);

    public async Task<UserBugIntakeResult> SubmitAsync(
        SelfImprovementReporter? automaticReporter,
        string text,
        string? conversationId,
        CancellationToken ct = default)
    {
        if (!IsCommand(text)) return UserBugIntakeResult.NotHandled;
        // Example: "/bug   " trims to empty and returns MissingDescription without calling a
        // reporter.
        var description = text.Length == 4 ? "" : text[4..].Trim();
        if (description.Length == 0)
            return new UserBugIntakeResult(
                UserBugIntakeOutcome.MissingDescription,
                null,
                "Describe the problem after /bug. Your draft was kept.");

        try
        {
            // A supplied automatic reporter takes precedence over the one built at construction.
            var item = await (automaticReporter ?? _releaseReporter).SubmitBugAsync(
                description, conversationId, ct);
            return new UserBugIntakeResult(UserBugIntakeOutcome.Saved, item, null);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return new UserBugIntakeResult(
                UserBugIntakeOutcome.Failed,
                null,
                "Bug report was not saved. Your draft was kept. " + ex.Message);
        }
    }
}

internal sealed record UserBugIntakeResult(
    UserBugIntakeOutcome Outcome,
    SelfImprovementItem? Item,
    string? Message)
{
    public static UserBugIntakeResult NotHandled { get; } = new(UserBugIntakeOutcome.NotHandled, null, null);
}
