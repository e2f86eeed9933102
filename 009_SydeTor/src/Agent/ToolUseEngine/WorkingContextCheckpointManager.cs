using SydeTor.Abstractions.Context;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>How a working context was restored.</summary>
public enum WorkingContextRestoreStatus
{
    /// <summary>The saved checkpoint held and its compacted messages are used.</summary>
    Restored,

    /// <summary>No checkpoint was saved; the transcript is used as it re-proves.</summary>
    Missing,

    /// <summary>A checkpoint was saved but no longer holds; the transcript is used as it re-proves.</summary>
    Rejected,
}

/// <summary>
/// The restored working context: the messages a model is sent, the sources they rest on, why a saved
/// checkpoint was not used, and the generation the next save must follow.
/// </summary>
public sealed record WorkingContextRestoreResult(
    WorkingContextRestoreStatus Status,
    IReadOnlyList<ChatMessage> Messages,
    IReadOnlyList<ContextPack> SourcePacks,
    string? Reason,
    long Generation);

/// <summary>
/// Restores a conversation's working context: the saved checkpoint when it loads and its sources and
/// authority still hold, otherwise the transcript as the validator re-proves it.
/// </summary>
public sealed class WorkingContextCheckpointManager(
    IWorkingContextCheckpointStore store,
    IWorkingContextSourceValidator validator)
{
    public async Task<WorkingContextRestoreResult> RestoreAsync(
        WorkingContextState state, IReadOnlyList<ChatMessage> transcript, CancellationToken ct = default)
    {
        var load = await store.LoadAsync(state.Identity, ct).ConfigureAwait(false);
        var reason = load.CheckpointReason;
        if (load is { Status: WorkingContextLoadStatus.Loaded, Checkpoint: { } checkpoint })
        {
            var validation = await validator.ValidateAsync(checkpoint, state.Authority, ct).ConfigureAwait(false);
            if (validation.Accepted)
                return new(WorkingContextRestoreStatus.Restored, checkpoint.Messages, checkpoint.SourcePacks, null, load.Generation);
            reason = validation.Reason;
        }
        var legacy = await validator.RevalidateLegacyAsync(state.Identity, state.Authority, transcript, ct).ConfigureAwait(false);
        return new(
            load.Status == WorkingContextLoadStatus.Missing ? WorkingContextRestoreStatus.Missing : WorkingContextRestoreStatus.Rejected,
            legacy.Transcript,
            legacy.SourcePacks,
            reason ?? legacy.ResumeBaseReason,
            load.Generation);
    }
}
