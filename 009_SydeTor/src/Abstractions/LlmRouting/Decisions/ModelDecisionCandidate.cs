namespace SydeTor.Abstractions.LlmRouting.Decisions;

/// <summary>
/// One model that brokered selection may choose: its id, the lane (route) that serves it, the
/// model name and the description that tells the deciding model what it is good for.
/// </summary>
public sealed record ModelDecisionCandidate(string Id, string Route, string Model, string Description);
