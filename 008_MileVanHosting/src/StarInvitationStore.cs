using SydeTor.Coding.Engagement;

namespace MileVan.Hosting;

/// <summary>The observable invitation state.</summary>
public sealed record StarInvitationState(bool Eligible, bool Dismissed)
{
    public bool ShouldShow(bool busy) => OptionalInvitationPolicy.ShouldShow(Eligible, Dismissed, busy);
}

/// <summary>
/// Reads and records the optional repository-star invitation in the app preferences.
/// </summary>
public sealed class StarInvitationStore(AppPreferencesStore preferences)
{
    /// <summary>Canonical repository for the optional GitHub action.</summary>
    public const string RepositoryUrl = "https://github.com/example-user/example-repo";

    /// <summary>
    /// Read failures are reported as dismissed and not eligible, so the invitation stays hidden.
    /// </summary>
    public Task<StarInvitationState> ReadAsync() => Task.Run(() =>
    {
        try
        {
            var current = preferences.Current;
            return new StarInvitationState(current.GitHubStarInvitationEligible,
                current.GitHubStarInvitationDismissed);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException)
        {
            // Do not ask the person to discard hand-edited JSON merely to open a page.
            return new StarInvitationState(false, true);
        }
    });

    public Task RecordAsync(CodingCompletionEvidence evidence, CancellationToken ct = default) =>
        RecordAsync(evidence, ct, null);

    internal Task RecordAsync(CodingCompletionEvidence evidence, CancellationToken ct,
        Action? beforeCommit)
    {
        // Evidence that does not qualify returns without touching the preferences.
        if (!OptionalInvitationPolicy.Qualifies(evidence)) return Task.CompletedTask;
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var current = preferences.Current;
            // Skips the write when the flag is already set or the invitation was dismissed.
            if (current.GitHubStarInvitationEligible || current.GitHubStarInvitationDismissed) return;
            preferences.Update(p =>
            {
                ct.ThrowIfCancellationRequested();
                // Test hook that runs inside the update, before the flag is set. The public
                // overload passes null.
                beforeCommit?.Invoke();
                // A concurrent dismissal is the newer choice for every view of the same file.
                if (!p.GitHubStarInvitationDismissed) p.GitHubStarInvitationEligible = true;
            });
        }, ct);
    }

    /// <summary>
    /// Dismissal leaves the eligibility flag as it is. Dismissed alone is enough to keep the
    /// invitation from showing.
    /// </summary>
    public Task DismissAsync() => Task.Run(() =>
        preferences.Update(p => p.GitHubStarInvitationDismissed = true));
}
