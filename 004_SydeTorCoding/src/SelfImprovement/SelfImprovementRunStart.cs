namespace SydeTor.Coding.SelfImprovement;

/// <summary>Whether a cycle asked for now was started, and why not when it was not.</summary>
public sealed record SelfImprovementRunStart(bool Started, string? Message = null);
