namespace SydeTor.Abstractions.Budgets;

/// <summary>
/// The saved budget ledger of one root task: its cap and every admitted charge. A change of the cap
/// or an accounting names the revision it was made against, and advances it.
/// </summary>
public sealed class TaskModelBudgetAccount
{
    public string RootTaskId { get; set; } = "";
    public decimal? LimitUsd { get; set; }
    public long Revision { get; set; }
    public Dictionary<Guid, TaskChargeEntry> Charges { get; set; } = [];

    /// <summary>Why the last request was held back; cleared when one is admitted.</summary>
    public string? LastHold { get; set; }

    /// <summary>The operation that made the last change of the settings, when it carried one.</summary>
    public Guid? LastSettingOperation { get; set; }

    private decimal Committed => Charges.Values.Sum(e => e.State is TaskChargeState.Recorded or TaskChargeState.Accounted ? e.CommittedUsd ?? 0 : 0);
    private decimal Held => Charges.Values.Sum(e => e.State is TaskChargeState.Held or TaskChargeState.Unknown ? e.Charge.Quote.CeilingUsd : 0);
    private decimal? Remaining => LimitUsd is { } limit ? Math.Max(0, limit - Committed - Held) : null;

    /// <summary>The ledger as <paramref name="taskId"/> sees it.</summary>
    public TaskModelBudgetView View(string taskId) => new()
    {
        TaskId = taskId,
        RootTaskId = RootTaskId,
        Revision = Revision,
        LimitUsd = LimitUsd,
        CommittedUsd = Committed,
        ConservativelyAccountedUsd = Charges.Values.Where(e => e.State == TaskChargeState.Accounted).Sum(e => e.CommittedUsd ?? 0),
        HeldUsd = Held,
        RemainingUsd = Remaining,
        HoldReason = LastHold,
        UncertainCharges = [.. Charges.Values.Where(e => e.State == TaskChargeState.Unknown).Select(e => new TaskBudgetLiability(
            e.Charge.Attempt, e.Charge.TaskId, e.Charge.Quote.Provider, e.Charge.Quote.Model, e.Charge.Quote.CeilingUsd, e.Charge.Quote.Basis,
            "The process that made the request ended before it reported the cost."))]
    };

    /// <summary>Sets the cap (null removes it).</summary>
    public void SetLimit(string taskId, string expectedRoot, long expectedRevision, decimal? limitUsd)
    {
        Expect(expectedRoot, expectedRevision);
        if (limitUsd is < 0)
            throw new ArgumentOutOfRangeException(nameof(limitUsd), "A provider budget cannot be negative.");
        LimitUsd = limitUsd;
        Revision++;
    }

    /// <summary>Counts the uncertain charge <paramref name="attempt"/> at its full ceiling.</summary>
    public void AccountCeiling(string taskId, string expectedRoot, long revision, Guid attempt)
    {
        Expect(expectedRoot, revision);
        if (!Charges.TryGetValue(attempt, out var entry) || entry.State != TaskChargeState.Unknown)
            throw new InvalidOperationException("That charge is not waiting to be accounted.");
        Charges[attempt] = entry with { State = TaskChargeState.Accounted, CommittedUsd = entry.Charge.Quote.CeilingUsd };
        Revision++;
    }

    /// <summary>Why the request may not run under the cap; null when it may.</summary>
    public string? CheckAdmission(string taskId, Guid attempt, TaskModelQuote quote)
    {
        if (Charges.ContainsKey(attempt))
            return "This model request was already admitted once.";
        return Remaining is { } remaining && quote.CeilingUsd > remaining
            ? $"Held: a {quote.Provider}/{quote.Model} request may cost up to {quote.CeilingUsd} USD and {remaining} USD remains of this task's {LimitUsd} USD cap."
            : null;
    }

    /// <summary>Commits what the request reported; without a reported cost, its ceiling.</summary>
    public void Record(TaskModelCharge charge, TaskModelUsage reported)
    {
        if (!Charges.TryGetValue(charge.Attempt, out var entry) || entry.Charge != charge ||
            entry.State is not (TaskChargeState.Held or TaskChargeState.Unknown))
            throw new InvalidOperationException("The charge is not held in this budget.");
        Charges[charge.Attempt] = reported.CostUsd is { } cost
            ? entry with { State = TaskChargeState.Recorded, CommittedUsd = cost }
            : entry with { State = TaskChargeState.Accounted, CommittedUsd = charge.Quote.CeilingUsd };
    }

    private void Expect(string expectedRoot, long expectedRevision)
    {
        if (expectedRoot != RootTaskId || expectedRevision != Revision)
            throw new InvalidOperationException("The task budget changed since it was read. Read it again.");
    }
}
