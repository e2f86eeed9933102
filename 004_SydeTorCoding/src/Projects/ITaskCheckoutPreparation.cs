using SydeTor.Coding.Tools.BackgroundShell;

namespace SydeTor.Coding.Projects;

/// <summary>Checkout preparation of a task as its command panel drives it.</summary>
public interface ITaskCheckoutPreparation
{
    Task<CheckoutPreparationState> GetPreparationAsync(
        TaskCommandBinding binding, string? relativeDirectory, CancellationToken ct = default);

    Task<CheckoutPreparationActivity?> GetPreparationActivityAsync(TaskCommandBinding binding, CancellationToken ct = default);

    /// <summary>Starts a run at <paramref name="expectedVersion"/>; returns its run id.</summary>
    Task<Guid> StartPreparationAsync(
        TaskCommandBinding binding, string? relativeDirectory, long expectedVersion, CancellationToken ct = default);

    Task StopPreparationAsync(TaskCommandBinding binding, Guid runId, CancellationToken ct = default);

    /// <summary>Marks an interrupted command as inspected.</summary>
    Task InspectPreparationAsync(
        TaskCommandBinding binding, string? relativeDirectory, long expectedVersion, CancellationToken ct = default);

    /// <summary>Puts a compatible earlier setup back in use.</summary>
    Task RollbackPreparationAsync(
        TaskCommandBinding binding, string? relativeDirectory, long expectedVersion, Guid revisionId,
        CancellationToken ct = default);
}
