namespace SydeTor.Coding.Supervision;

/// <summary>
/// A manifest in which an external controller hands its goals to built-in supervision: who it is,
/// the digest of its evidence, the goals it supervised, the generation it read and whether it has
/// released them.
/// </summary>
public sealed record SupervisionHandoff(string ExternalOwner, string EvidenceDigest,
    IReadOnlyList<SupervisedGoal> Goals, long ExpectedGeneration, bool Released);
