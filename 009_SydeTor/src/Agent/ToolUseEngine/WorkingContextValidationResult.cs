namespace SydeTor.Agent.ToolUseEngine;

/// <summary>
/// Whether a checkpoint's sources still hold. A rejection may still allow compacting the current
/// turn alone, and names the sources that changed.
/// </summary>
public sealed record WorkingContextValidationResult(
    bool Accepted,
    string? Reason = null,
    bool AllowTurnOnlyCompaction = false,
    IReadOnlyList<string>? InvalidatedSources = null);
