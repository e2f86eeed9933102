using SydeTor.Agent.Continual;

namespace SydeTor.Coding.Goals;

/// <summary>Who owns a transferred goal's execution, as saved in its payload.</summary>
/// <param name="TransferId">The transfer.</param>
/// <param name="SourceProfileDigest">The source profile's <see cref="CodingGoalTransferPolicy.ProfileDigest"/>.</param>
/// <param name="DestinationProfileDigest">The destination profile's digest.</param>
/// <param name="SnapshotDigest">The digest of the transferred snapshot.</param>
/// <param name="State">Staged, Rejected, Committed, Owned, Active or Relinquished.</param>
public sealed record CodingGoalTransferOwnership(
    string TransferId,
    string SourceProfileDigest,
    string DestinationProfileDigest,
    string SnapshotDigest,
    string State)
{
    /// <summary>The digest of the source row that the source acknowledged.</summary>
    public string? AcknowledgedSnapshotDigest { get; init; }
}

/// <summary>A goal as it leaves its source profile.</summary>
/// <param name="TransferId">The transfer.</param>
/// <param name="SourceProfile">The source profile root.</param>
/// <param name="DestinationProfile">The destination profile root.</param>
/// <param name="Goal">The goal row as exported.</param>
/// <param name="Digest">The digest of <paramref name="Goal"/> (<see cref="CodingGoalTransferPolicy.Digest"/>).</param>
/// <param name="ExportedAtUtc">When it was exported.</param>
public sealed record CodingGoalTransferSnapshot(
    string TransferId,
    string SourceProfile,
    string DestinationProfile,
    ContinualObjectiveSnapshot Goal,
    string Digest,
    DateTimeOffset ExportedAtUtc)
{
    /// <summary>The digest of the source row after the source acknowledged the transfer.</summary>
    public string? AcknowledgedSnapshotDigest { get; init; }
}

/// <summary>One armed email wait that a transfer or resume admits.</summary>
/// <param name="WaitId">The wait's key.</param>
/// <param name="App">The app it reads.</param>
/// <param name="ProfileIdentity">The app profile it reads.</param>
/// <param name="AccountId">The mailbox account.</param>
/// <param name="Intent">The goal intent it belongs to.</param>
public sealed record CodingGoalEmailTransferScope(string WaitId, string App, string ProfileIdentity, Guid AccountId, string Intent);

/// <summary>What the host proved before a transferred goal may run: both hosts quiet and its dependencies admitted.</summary>
/// <param name="QuiescenceEvidence">How the hosts were shown to be stopped.</param>
/// <param name="DependencyEvidence">How the goal's dependencies were checked.</param>
/// <param name="EmailScopes">The armed email waits admitted.</param>
public sealed record CodingGoalTransferAdmission(
    string QuiescenceEvidence,
    string DependencyEvidence,
    IReadOnlyList<CodingGoalEmailTransferScope> EmailScopes);
