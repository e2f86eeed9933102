namespace SydeTor.Abstractions.Budgets;

/// <summary>The provider budgets of tasks: each task spends from the ledger of its root task.</summary>
public interface ITaskModelBudgetStore
{
    Task<TaskModelBudgetView> ReadBudgetAsync(string taskId, CancellationToken ct = default);

    /// <summary>Sets or (with null) removes the cap, against the root and revision last read.</summary>
    Task<TaskModelBudgetView> SetBudgetAsync(string taskId, string expectedRoot, long expectedRevision, decimal? limitUsd, CancellationToken ct = default);

    /// <summary>Counts an uncertain charge at its full ceiling.</summary>
    Task<TaskModelBudgetView> AccountUncertainAsync(string taskId, string expectedRoot, long revision, Guid attempt, CancellationToken ct = default);

    /// <summary>Lets uncapped work run until the result is disposed; no cap can be set meanwhile. Refused on a capped task.</summary>
    Task<IDisposable> OpenUnmeteredAsync(string taskId, CancellationToken ct);

    /// <summary>Reserves the quote's ceiling; null on an uncapped task. Throws <see cref="MissionBudgetExceededException"/> when it does not fit.</summary>
    Task<TaskModelCharge?> AdmitChargeAsync(string taskId, Guid attempt, TaskModelQuote quote, CancellationToken ct);

    /// <summary>Returns the reservation of a request that spent nothing.</summary>
    Task ReleaseUnspentAsync(TaskModelCharge charge, CancellationToken ct);

    /// <summary>Commits what a finished request reported.</summary>
    Task RecordChargeAsync(TaskModelCharge charge, TaskModelUsage reported, CancellationToken ct);
}
