using SydeTor.Coding.SelfImprovement;

namespace MileVan.Hosting.Improvement;

/// <summary>Outcome of merging one ready self-improvement item into the source branch.</summary>
public sealed record MergeOutcome(SelfImprovementItem Item, bool Merged, string Message);
