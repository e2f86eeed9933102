namespace SydeTor.Abstractions.Budgets;

/// <summary>
/// A task's provider budget as read: the cap of its root task (null when uncapped), what is
/// committed and held, and what remains. <see cref="Revision"/> is passed back with a change.
/// </summary>
public sealed record TaskModelBudgetView
{
    public required string TaskId { get; init; }
    public required string RootTaskId { get; init; }
    public long Revision { get; init; }
    public decimal? LimitUsd { get; init; }
    public decimal CommittedUsd { get; init; }

    /// <summary>The part of <see cref="CommittedUsd"/> counted at full ceilings.</summary>
    public decimal ConservativelyAccountedUsd { get; init; }

    /// <summary>The ceilings of requests still running or of unknown outcome.</summary>
    public decimal HeldUsd { get; init; }

    /// <summary>Null when uncapped; never below zero.</summary>
    public decimal? RemainingUsd { get; init; }

    /// <summary>Why the last request was held back, until one is admitted.</summary>
    public string? HoldReason { get; init; }

    public IReadOnlyList<TaskBudgetLiability> UncertainCharges { get; init; } = [];
}
