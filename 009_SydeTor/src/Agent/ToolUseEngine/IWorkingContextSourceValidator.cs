using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>Re-proves the sources a saved working context rests on before it is reused.</summary>
public interface IWorkingContextSourceValidator
{
    Task<WorkingContextLegacyResult> RevalidateLegacyAsync(
        WorkingContextIdentity identity,
        WorkingContextAuthority authority,
        IReadOnlyList<ChatMessage> transcript,
        CancellationToken ct = default);

    Task<WorkingContextValidationResult> ValidateAsync(
        WorkingContextCheckpoint checkpoint,
        WorkingContextAuthority currentAuthority,
        CancellationToken ct = default);
}
