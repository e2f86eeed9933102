using SydeTor.Abstractions.Context;
using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Agent.ToolUseEngine;

/// <summary>A transcript saved without a checkpoint, re-proved: what of it may be resent and on which sources it rests.</summary>
public sealed record WorkingContextLegacyResult(
    IReadOnlyList<ChatMessage> Transcript,
    IReadOnlyList<ContextPack> SourcePacks,
    bool ResumeBaseUsable,
    string? ResumeBaseReason);
