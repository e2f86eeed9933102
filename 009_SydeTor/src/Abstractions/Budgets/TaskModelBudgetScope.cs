namespace SydeTor.Abstractions.Budgets;

/// <summary>The task whose provider budget the model requests of the current async flow are charged to.</summary>
public static class TaskModelBudgetScope
{
    private static readonly AsyncLocal<(ITaskModelBudgetStore Store, string TaskId)?> Current = new();

    /// <summary>Charges the flow's requests to <paramref name="taskId"/> until disposed; without a store or task it charges nothing.</summary>
    public static IDisposable Enter(ITaskModelBudgetStore? store, string? taskId)
    {
        var previous = Current.Value;
        Current.Value = store is not null && !string.IsNullOrEmpty(taskId) ? (store, taskId) : null;
        return new Scope(previous);
    }

    /// <summary>True when the flow's task has a cap.</summary>
    public static async Task<bool> IsCappedAsync(CancellationToken ct)
    {
        if (Current.Value is not { } current)
            return false;
        var (store, taskId) = current;
        return (await store.ReadBudgetAsync(taskId, ct).ConfigureAwait(false)).LimitUsd is not null;
    }

    /// <summary>
    /// Admits one model request of the flow's capped task at the ceiling <paramref name="quote"/> works out, before it goes out;
    /// null when the flow charges nothing or its task is uncapped. Throws <see cref="MissionBudgetExceededException"/> when it does not fit.
    /// </summary>
    public static async Task<TaskModelCharge?> AdmitAsync(Func<CancellationToken, Task<TaskModelQuote>> quote, CancellationToken ct)
    {
        if (Current.Value is not { } current || !await IsCappedAsync(ct).ConfigureAwait(false))
            return null;
        return await current.Store.AdmitChargeAsync(current.TaskId, Guid.NewGuid(), await quote(ct).ConfigureAwait(false), ct).ConfigureAwait(false);
    }

    /// <summary>Commits what the admitted request reported.</summary>
    public static Task RecordAsync(TaskModelCharge charge, TaskModelUsage reported) =>
        Current.Value?.Store.RecordChargeAsync(charge, reported, CancellationToken.None) ?? Task.CompletedTask;

    /// <summary>Returns the reservation of an admitted request that never answered.</summary>
    public static Task ReleaseAsync(TaskModelCharge charge) =>
        Current.Value?.Store.ReleaseUnspentAsync(charge, CancellationToken.None) ?? Task.CompletedTask;

    private sealed class Scope((ITaskModelBudgetStore, string)? previous) : IDisposable
    {
        public void Dispose() => Current.Value = previous;
    }
}
