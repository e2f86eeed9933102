/*
 * Result records that hold an evidence or artifact id and, for upserts, whether it was created or
 * updated.
 */
namespace SydeTor.Knowledge;

public sealed record KnowledgeEvidenceUpsertResult(
    Guid EvidenceId,
    bool Created,
    bool Updated);

public sealed record KnowledgeArtifactUpsertResult(
    Guid ArtifactId,
    bool Created,
    bool Updated);

public sealed record KnowledgeArtifactCreateResult(
    Guid ArtifactId);
