namespace SydeTor.Knowledge;

/// <summary>Everything one source contributes to a partition at one version.</summary>
public sealed record KnowledgeContributionBundle(
    KnowledgePartition Partition,
    KnowledgeSourceId Source,
    string SourceVersion,
    IReadOnlyList<KnowledgeEvidenceRecord> Evidence,
    IReadOnlyList<KnowledgeArtifact> Artifacts);

/// <summary>Result of applying a bundle; <c>Applied</c> is false when that version was already applied.</summary>
public sealed record KnowledgeContributionApplyResult(KnowledgeSourceId Source, bool Applied, int EvidenceCount, int ArtifactCount);

/// <summary>Result of removing a source's contribution.</summary>
public sealed record KnowledgeContributionRemovalResult(KnowledgeSourceId Source, bool Removed);

/// <summary>Build status of a partition's contribution ledger.</summary>
public sealed record KnowledgeContributionLedgerStatus(
    KnowledgePartition Partition,
    string State,
    int ScannedSourceCount,
    int EligibleSourceCount,
    DateTimeOffset? CompletedAt,
    string? ErrorCategory);
