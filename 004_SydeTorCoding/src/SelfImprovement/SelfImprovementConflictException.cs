namespace SydeTor.Coding.SelfImprovement;

/// <summary>A backlog item changed since the caller read it: its revision is no longer the expected one.</summary>
public sealed class SelfImprovementConflictException(string itemId, long expectedRevision, long currentRevision)
    : InvalidOperationException($"Self-improvement item {itemId} changed (revision {currentRevision}, expected {expectedRevision}). Reload it and try again.");
