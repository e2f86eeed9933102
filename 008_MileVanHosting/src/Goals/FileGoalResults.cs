/*
 * Keeps each goal's recorded results in one JSON ledger, using the same lease-checked,
 * in-process-serialised write path as the report ledger. A result with an ExternalId is updated in
 * place when it is recorded again. One without an ExternalId is always added as a new entry.
 * ListAsync pages the saved file by when results occurred, then by when they were recorded.
 */
using SydeTor.Coding.Goals;

namespace MileVan.Hosting.Goals;

/// <summary>The results that goals recorded, kept in <c>&lt;root&gt;/goals/results.json</c>.</summary>
public sealed class FileGoalResults : IGoalResultLedger
{
    private sealed class Contents
    {
        public List<GoalResult> Results { get; set; } = [];
    }

    private readonly GoalLedgerFile<Contents> _file;

    /// <summary>The result ledger of <paramref name="paths"/>, written by the workers of <paramref name="goals"/>.</summary>
    public FileGoalResults(MileVanDataPaths paths, FileCodingGoalStore goals) => _file = new(paths, goals, "results.json");

    /// <inheritdoc />
    public Task<GoalResult> RecordAsync(Guid goalId, string conversationId, string leaseToken, GoalResultDraft draft, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        if (string.IsNullOrWhiteSpace(draft.Title) || draft.Title.Length > 300) throw new ArgumentException("title is 1 to 300 characters.");
        // The url is checked only when present. An empty string fails Uri.TryCreate, so it is
        // rejected rather than treated as absent.
        if (draft.Url is { } url && !(Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https"))
            throw new ArgumentException("url must be an absolute http or https address.");
        GoalLedgerFile<Contents>.RequireEvidenceObject(draft.Evidence);
        return _file.ChangeAsync(goalId, conversationId, leaseToken, contents =>
        {
            // One timestamp serves as both the recorded time and the fallback occurrence time.
            var now = DateTimeOffset.UtcNow;
            // A blank ExternalId never matches an earlier result, so each such draft adds a new
            // entry. A non-blank one is compared exactly (ordinal).
            var index = string.IsNullOrWhiteSpace(draft.ExternalId)
                ? -1
                : contents.Results.FindIndex(result => result.GoalId == goalId && result.ExternalId == draft.ExternalId);
            var prior = index < 0 ? null : contents.Results[index];
            // A re-recorded result keeps its Id and gains one revision. Its OccurredAtUtc comes
            // from the draft, else the earlier revision, else now.
            var stored = new GoalResult(prior?.Id ?? Guid.NewGuid(), goalId, draft.Kind, draft.Title.Trim(), draft.State, now, (prior?.Revision ?? 0) + 1)
            {
                Url = draft.Url,
                Audience = draft.Audience,
                Summary = draft.Summary,
                ExternalId = draft.ExternalId,
                OccurredAtUtc = draft.OccurredAtUtc ?? prior?.OccurredAtUtc ?? now,
                Evidence = draft.Evidence,
            };
            if (index < 0) contents.Results.Add(stored);
            else contents.Results[index] = stored;
            return stored;
        }, ct);
    }

    /// <inheritdoc />
    public Task<GoalResultPage> ListAsync(Guid goalId, int offset = 0, int take = 30, CancellationToken ct = default)
    {
        var results = _file.Read().Results.Where(result => result.GoalId == goalId)
            .OrderByDescending(result => result.OccurredAtUtc).ThenByDescending(result => result.RecordedUtc).ToArray();
        // Paging works as in the report ledger: offset clamped to 0..count, take clamped to
        // 1..200.
        offset = Math.Clamp(offset, 0, results.Length);
        var page = results.Skip(offset).Take(Math.Clamp(take, 1, 200)).ToArray();
        return Task.FromResult(new GoalResultPage(page, results.Length, offset, offset + page.Length < results.Length));
    }
}
