namespace SydeTor.Agent.ToolUseEngine;

/// <summary>Saved working-context checkpoints, replaced by compare-and-swap on their generation.</summary>
public interface IWorkingContextCheckpointStore
{
    Task<WorkingContextLoadResult> LoadAsync(WorkingContextIdentity identity, CancellationToken ct = default);

    /// <summary>Saves a checkpoint of generation <paramref name="expectedGeneration"/> + 1; false when another save won.</summary>
    Task<bool> TrySaveAsync(WorkingContextCheckpoint checkpoint, long expectedGeneration, CancellationToken ct = default);

    Task DeleteAsync(WorkingContextIdentity identity, CancellationToken ct = default);
}
