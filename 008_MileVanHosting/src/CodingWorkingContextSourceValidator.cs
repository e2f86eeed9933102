/*
 * Decides whether a saved working-context checkpoint may be reused against the current authority.
 * ValidateAsync runs three checks in a fixed order, stops at the first that fails, logs its reason
 * at debug level and returns it in a rejected result. RevalidateLegacyAsync returns the transcript
 * unchanged, as complete, with no context packs.
 */
using Microsoft.Extensions.Logging;
using SydeTor.Agent.ToolUseEngine;
using SydeTor.Abstractions.Context;
using SydeTor.Abstractions.LlmRouting;

namespace MileVan.Hosting;

/// <summary>Source-proof gate that fails closed: a checkpoint is accepted only when its source proof
/// is complete, its authority is unchanged, and it carries no source packs or observed states that
/// would need revalidation.</summary>
public sealed class CodingWorkingContextSourceValidator : IWorkingContextSourceValidator
{
    private readonly ILogger _logger;

    public CodingWorkingContextSourceValidator(ILogger<CodingWorkingContextSourceValidator>? logger = null)
    {
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<CodingWorkingContextSourceValidator>.Instance;
    }

    /// <summary>
    /// Ignores identity, authority and the token; the transcript comes back as given, with an empty
    /// pack list and no stripped reason.
    /// </summary>
    public Task<WorkingContextLegacyResult> RevalidateLegacyAsync(
        WorkingContextIdentity identity,
        WorkingContextAuthority authority,
        IReadOnlyList<ChatMessage> transcript,
        CancellationToken ct = default)
        => Task.FromResult(new WorkingContextLegacyResult(
            transcript, Array.Empty<ContextPack>(), Complete: true, LegacyStrippedReason: null));

    public Task<WorkingContextValidationResult> ValidateAsync(
        WorkingContextCheckpoint checkpoint,
        WorkingContextAuthority currentAuthority,
        CancellationToken ct = default)
    {
        // The branches are exclusive, so only the first failure is reported: a checkpoint with
        // incomplete proof and a changed digest yields "checkpoint-source-proof-incomplete".
        string? reason = null;
        if (!checkpoint.SourceProofComplete)
        {
            reason = "checkpoint-source-proof-incomplete";
        }
        else if (checkpoint.Authority.Digest != currentAuthority.Digest
            || checkpoint.Authority.SteeringRevision != currentAuthority.SteeringRevision)
        {
            reason = "checkpoint-authority-changed";
        }
        else if (checkpoint.SourcePacks.Count > 0 || checkpoint.ObservedStates.Count > 0)
        {
            reason = "checkpoint-source-revalidation-unavailable";
        }
        if (reason is not null)
        {
            _logger.LogDebug("Working-context checkpoint for {Conversation} not accepted: {Reason}.",
                checkpoint.Identity.ConversationId, reason);
            return Task.FromResult(new WorkingContextValidationResult(false, reason));
        }
        return Task.FromResult(new WorkingContextValidationResult(true));
    }
}
