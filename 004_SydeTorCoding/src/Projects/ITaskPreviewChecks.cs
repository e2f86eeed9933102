namespace SydeTor.Coding.Projects;

/// <summary>
/// Saved browser checks of a task preview. Changes name the check's version and the person's control epoch,
/// and run only while the person controls the preview.
/// </summary>
public interface ITaskPreviewChecks
{
    /// <summary>The task's saved checks.</summary>
    Task<IReadOnlyList<TaskPreviewSavedCheck>> ListAsync(TaskPreviewRun run, CancellationToken ct);

    /// <summary>Runs <paramref name="definition"/> in the preview and saves it as a new revision when it passes.</summary>
    Task<TaskPreviewCheckReceipt> VerifyAndSaveAsync(TaskPreviewRun run, long humanEpoch, Guid checkId, long expectedVersion, TaskPreviewCheckDefinition definition, CancellationToken ct);

    /// <summary>Runs the check's revision in use.</summary>
    Task<TaskPreviewCheckReceipt> RunAsync(TaskPreviewRun run, long humanEpoch, Guid checkId, long expectedVersion, TaskPreviewCheckOverrides inputs, CancellationToken ct);

    /// <summary>Puts an earlier revision back in use.</summary>
    Task RollbackAsync(TaskPreviewRun run, long humanEpoch, Guid checkId, long expectedVersion, Guid revisionId, CancellationToken ct);
}
