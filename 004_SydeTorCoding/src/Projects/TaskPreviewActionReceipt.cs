namespace SydeTor.Coding.Projects;

/// <summary>What the last input batch on a preview did.</summary>
public sealed record TaskPreviewActionReceipt(bool Succeeded, int CompletedActions, bool OutcomeUncertain, string? Error);
