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

    private sealed class Scope((ITaskModelBudgetStore, string)? previous) : IDisposable
    {
        public void Dispose() => Current.Value = previous;
    }
}
