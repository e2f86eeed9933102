namespace SydeTor.Agent.Continual;

/// <summary>A worker's claim on one attempt of an objective.</summary>
/// <param name="ObjectiveId">The claimed objective.</param>
/// <param name="LeaseToken">Proves the claim in every later write.</param>
/// <param name="OwnerId">The worker that holds it.</param>
/// <param name="Attempt">The attempt number this claim opened.</param>
/// <param name="ExpiresAtUtc">When the claim lapses unless renewed.</param>
/// <param name="Snapshot">The objective as the claim left it.</param>
public sealed record ContinualObjectiveLease(
    Guid ObjectiveId,
    string LeaseToken,
    string OwnerId,
    int Attempt,
    DateTimeOffset ExpiresAtUtc,
    ContinualObjectiveSnapshot Snapshot);
