namespace SydeTor.Knowledge;

/// <summary>A piece of source evidence stored in a partition.</summary>
public sealed record KnowledgeEvidenceRecord(
    Guid Id,
    KnowledgePartition Partition,
    KnowledgeSourceId Source,
    string Text,
    string Sha256,
    DateTimeOffset ObservedAt);

/// <summary>An organizational approval event on an artifact.</summary>
public sealed record KnowledgeOrganizationalApproval(string Approver, string Decision, DateTimeOffset At, string? Note = null);

/// <summary>A knowledge artifact (claim, summary, procedure) built on stored evidence.</summary>
public sealed record KnowledgeArtifact(
    Guid Id,
    KnowledgePartition Partition,
    string Kind,
    string Title,
    string Body,
    IReadOnlyList<Guid> EvidenceIds,
    IReadOnlyList<KnowledgeOrganizationalApproval> Approvals,
    DateTimeOffset UpdatedAt);

/// <summary>Result of appending an approval event.</summary>
public sealed record KnowledgeApprovalAppendResult(Guid ArtifactId, int ApprovalCount);

/// <summary>Artifact query within one partition, paged by cursor.</summary>
public sealed record KnowledgeArtifactQuery(
    KnowledgePartition Partition,
    string? Kind = null,
    string? Text = null,
    int Limit = 50,
    string? Cursor = null);

/// <summary>One page of artifacts and the cursor of the next.</summary>
public sealed record KnowledgeArtifactPage(IReadOnlyList<KnowledgeArtifact> Artifacts, string? NextCursor);

/// <summary>Retrieval query within one partition.</summary>
public sealed record KnowledgeRetrievalQuery(KnowledgePartition Partition, string Query, int Limit = 20);

/// <summary>Artifacts and evidence retrieved for a query.</summary>
public sealed record KnowledgeRetrievalResult(
    IReadOnlyList<KnowledgeArtifact> Artifacts,
    IReadOnlyList<KnowledgeEvidenceRecord> Evidence);

/// <summary>Result of removing one source's evidence from a partition.</summary>
public sealed record KnowledgeSourceEvidenceRemovalResult(KnowledgeSourceId Source, int RemovedEvidence, int AffectedArtifacts);
