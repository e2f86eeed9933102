namespace SydeTor.Coding.Projects;

/// <summary>Checkout preparation as a task's agent uses it.</summary>
public interface ICheckoutPreparationAgent
{
    /// <summary>The preparation of <paramref name="directory"/> in the task's checkout.</summary>
    Task<CheckoutPreparationAgentView> ReadAsync(
        string task, string checkout, string directory, Func<bool>? grant, CancellationToken ct);

    /// <summary>Runs <paramref name="commands"/> (candidate ids) when the preparation is still at <paramref name="version"/>.</summary>
    Task<CheckoutPreparationResult> RunAsync(
        string task, string checkout, string directory, long version, IReadOnlyList<string> commands,
        Func<bool>? grant, CancellationToken ct);
}
