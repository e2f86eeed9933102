/*
 * Builds one page of a goal's progress for display. It loads the goal first, then reads a page of
 * results, the latest reports, a page of ledger activity with observations, and any repair items
 * and model routes, and shapes them all into one GoalProgressData. Each collaborator is set once
 * in the constructor, and the repair backlog and route observer may be left out.
 */
using SydeTor.Agent.Communication;
using SydeTor.Agent.Continual;
using SydeTor.Coding.Agents;
using SydeTor.Coding.Goals;
using SydeTor.Coding.Observability;
using SydeTor.Coding.SelfImprovement;

namespace MileVan.Hosting.Goals;

/// <summary>The web surface's read port over a goal's ledger, result log, and agent reports.</summary>
public sealed class GoalProgressReader : ICodingGoalProgressReader
{
    private FileCodingGoalStore _goals;
    private IGoalResultLedger _results;
    private IGoalReportLedger _reports;
    private ICodingGoalLedger _ledger;
    private ISelfImprovementBacklog? _repairs;
    private Func<string, IReadOnlyList<AgentModelRoute>>? _observeRoutes;

    /// <summary>Create the progress faucet.</summary>
    public GoalProgressReader(
        FileCodingGoalStore goals,
        IGoalResultLedger results,
        IGoalReportLedger reports,
        ICodingGoalLedger ledger,
        ISelfImprovementBacklog? repairs = null,
        Func<string, IReadOnlyList<AgentModelRoute>>? observeRoutes = null)
    {
        _goals = goals;
        _results = results;
        _reports = reports;
        _ledger = ledger;
        _repairs = repairs;
        _observeRoutes = observeRoutes;
    }

    /// <summary>Return one screenful of state; null when the goal is unknown.</summary>
    public async Task<GoalProgressData?> ReadAsync(
        Guid goalId,
        int resultOffset = 0,
        int activityOffset = 0,
        CancellationToken ct = default)
    {
        // The goal lookup gates the whole read, so an unknown id returns null before any ledger,
        // report or backlog is queried.
        var goal = await _goals.GetAsync(goalId, ct).ConfigureAwait(false);
        if (goal is null) return null;

        // Negative offsets are clamped to zero, so -5 reads from 0. Results page by 50 and
        // activity by 100, while reports are always the first 30 from offset 0.
        var results = await _results.ListAsync(goalId, Math.Max(0, resultOffset), 50, ct).ConfigureAwait(false);
        var reportPage = await _reports.ListAsync(goalId, 0, 30, ct).ConfigureAwait(false);
        var activity = await _ledger.ReadAsync(goalId, Math.Max(0, activityOffset), 100, includeObservations: true, ct).ConfigureAwait(false);
        // Without a backlog, an empty list stands in, so repairViews comes out empty rather than
        // null.
        var repairs = _repairs is null
            ? (IReadOnlyList<SelfImprovementItem>)Array.Empty<SelfImprovementItem>()
            : await _repairs.ListAsync(ct).ConfigureAwait(false);
        // Only repairs aimed at this goal are kept, newest LastSeenUtc first, capped at 10.
        var repairViews = repairs.Where(i => i.GoalRepair?.GoalId == goalId)
            .OrderByDescending(i => i.LastSeenUtc)
            .Take(10)
            .Select(i => RepairProgressView.From(i, goal))
            .ToArray();
        // The activity page may be null, so its entries, total, offset, count and more-flag fall
        // back to empty, 0, 0, 0 and false. Reports are filtered again by GoalId before being
        // passed on.
        var progress = new GoalProgressData(
            goalId,
            goal.ConversationId,
            GoalProgressView.Text(goal.ObjectiveText, 4000),
            CodingGoalStatus.Label(goal.Status),
            goal.AttemptCount,
            GoalProgressView.Group(goalId, results.Results, reportPage.Reports),
            results.Total,
            results.Offset,
            results.Results.Count,
            results.HasMore,
            GoalProgressView.Describe(activity?.Entries ?? Array.Empty<CodingGoalLedgerEntry>()),
            activity?.Total ?? 0,
            activity?.Offset ?? 0,
            activity?.Entries.Count ?? 0,
            activity?.HasMore ?? false,
            reportPage.Reports.Where(r => r.GoalId == goalId).ToArray(),
            repairViews,
            GoalProgressView.Text(goal.LastFailure, 8000))
        {
            AttentionSummary = GoalProgressView.Attention(goal.Status),
            StartingModel = GoalProgressView.Text(goal.Model, 160),
        };
        // Routes are observed by the goal's conversation id and trimmed to the last 12. With no
        // observer the list is empty.
        progress.ModelRoutes = _observeRoutes?.Invoke(goal.ConversationId).TakeLast(12).ToArray() ?? Array.Empty<AgentModelRoute>();
        return progress;
    }
}
