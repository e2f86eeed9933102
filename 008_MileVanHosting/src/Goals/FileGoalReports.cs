/*
 * Keeps each goal's daily reports in one JSON ledger, with at most one report per goal and day.
 * RecordAsync checks the draft before taking any lock. It then hands the edit to
 * GoalLedgerFile.ChangeAsync, which proves the caller holds the goal's live lease, serialises
 * writers in this process, and saves the whole file. ListAsync reads the last saved file without
 * the gate and pages it newest day first.
 */
using SydeTor.Coding.Goals;

namespace MileVan.Hosting.Goals;

/// <summary>The daily reports that goals wrote, kept in <c>&lt;root&gt;/goals/reports.json</c>.</summary>
public sealed class FileGoalReports : IGoalReportLedger
{
    private sealed class Contents
    {
        public List<GoalReport> Reports { get; set; } = [];
    }

    private readonly GoalLedgerFile<Contents> _file;

    /// <summary>The report ledger of <paramref name="paths"/>, written by the workers of <paramref name="goals"/>.</summary>
    public FileGoalReports(MileVanDataPaths paths, FileCodingGoalStore goals) => _file = new(paths, goals, "reports.json");

    /// <inheritdoc />
    public Task<GoalReport> RecordAsync(Guid goalId, string conversationId, string leaseToken, GoalReportDraft draft, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Length is checked before the later Trim, so surrounding spaces count toward the 300; a
        // headline of only whitespace is rejected.
        if (string.IsNullOrWhiteSpace(draft.Headline) || draft.Headline.Length > 300) throw new ArgumentException("headline is 1 to 300 characters.");
        // The bound is today's UTC date, so past days can still be filed or rewritten.
        if (draft.Day > DateOnly.FromDateTime(DateTime.UtcNow)) throw new ArgumentException("day cannot be in the future.");
        // Evidence may be null or blank, or else must parse as a JSON object.
        GoalLedgerFile<Contents>.RequireEvidenceObject(draft.Evidence);
        return _file.ChangeAsync(goalId, conversationId, leaseToken, contents =>
        {
            // Matching on goal and day keeps the one-per-day rule, because a match is replaced in
            // place below rather than added.
            var index = contents.Reports.FindIndex(report => report.GoalId == goalId && report.Day == draft.Day);
            var prior = index < 0 ? null : contents.Reports[index];
            // The sequence counts every report of the goal, including the one being replaced, so a
            // rewrite ranks above all others. With sequences 1, 2 and 3, rewriting day 2 gives 4;
            // a goal with no reports starts at 1.
            var sequence = contents.Reports.Where(report => report.GoalId == goalId).Select(report => report.Sequence).DefaultIfEmpty(0).Max() + 1;
            // A day's report is replaced whole: nothing of the earlier revision carries over but its id.
            var stored = new GoalReport(prior?.Id ?? Guid.NewGuid(), goalId, draft.Day, draft.Headline.Trim(), sequence, DateTimeOffset.UtcNow,
                (prior?.Revision ?? 0) + 1)
            {
                Achieved = draft.Achieved,
                Metrics = draft.Metrics ?? new Dictionary<string, string>(),
                Held = draft.Held ?? [],
                NextActions = draft.NextActions ?? [],
                ResultIds = draft.ResultIds ?? [],
                Evidence = draft.Evidence,
            };
            // Replacing at the same index keeps the file's order; only a new day appends.
            if (index < 0) contents.Reports.Add(stored);
            else contents.Reports[index] = stored;
            return stored;
        }, ct);
    }

    /// <inheritdoc />
    public Task<GoalReportPage> ListAsync(Guid goalId, int offset = 0, int take = 30, CancellationToken ct = default)
    {
        var reports = _file.Read().Reports.Where(report => report.GoalId == goalId)
            .OrderByDescending(report => report.Day).ThenByDescending(report => report.Sequence).ToArray();
        // Offset is clamped to 0..count and take to 1..200. With 45 reports, offset 30 and take
        // 30, the page holds 15, and 30 + 15 < 45 is false, so there are no more pages. The page
        // reports the clamped offset.
        offset = Math.Clamp(offset, 0, reports.Length);
        var page = reports.Skip(offset).Take(Math.Clamp(take, 1, 200)).ToArray();
        return Task.FromResult(new GoalReportPage(page, reports.Length, offset, offset + page.Length < reports.Length));
    }
}
