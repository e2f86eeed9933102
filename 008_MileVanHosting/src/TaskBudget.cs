namespace MileVan.Hosting;

/// <summary>
/// The provider budget a run is charged to: the task whose saved ledger holds the cap (the run enters
/// <see cref="SydeTor.Abstractions.Budgets.TaskModelBudgetScope"/> with <see cref="TaskId"/>), and the model it runs.
/// </summary>
public sealed record TaskBudget(string TaskId, string? Model = null, bool IsActiveModel = false)
{
    /// <summary>This budget with the run's model filled in where it names none.</summary>
    public TaskBudget WithInferred(string? model, bool isActiveModel) =>
        Model is null ? this with { Model = model, IsActiveModel = isActiveModel } : this;
}
