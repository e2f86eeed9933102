/*
 * Declares the asynchronous store contracts for knowledge evidence, knowledge artifacts and a
 * per-partition contribution ledger, plus a font-reader contract, the enums that classify
 * communication-context items, and the fixed reason codes for accepting or rejecting them. No
 * behaviour lives here. Each member only fixes a signature that implementations and callers must
 * agree on, so renaming a member, reordering parameters or changing an enum value or reason string
 * affects every implementer and every stored or compared value.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SydeTor.Knowledge;

/// <summary>
/// Evidence and artifact operations are keyed by a partition plus a Guid, and every method takes an
/// optional cancellation token that defaults to none.
/// </summary>
public interface IKnowledgeArtifactStore
{
    Task<KnowledgeEvidenceUpsertResult> UpsertEvidenceAsync(KnowledgeEvidenceRecord evidence,
        CancellationToken ct = default);
    Task<KnowledgeEvidenceRecord?> GetEvidenceAsync(KnowledgePartition partition, Guid evidenceId,
        CancellationToken ct = default);
    /// <summary>
    /// The result elements are nullable, so callers must expect absent entries among the records
    /// returned for the requested ids.
    /// </summary>
    Task<IReadOnlyList<KnowledgeEvidenceRecord?>> GetEvidenceBatchAsync(KnowledgePartition partition,
        IReadOnlyCollection<Guid> evidenceIds, CancellationToken ct = default);
    Task<KnowledgeArtifactUpsertResult> UpsertArtifactAsync(KnowledgeArtifact artifact,
        CancellationToken ct = default);
    Task<KnowledgeArtifactCreateResult> CreateArtifactAsync(KnowledgeArtifact artifact,
        CancellationToken ct = default);
    /// <summary>
    /// Approvals are appended to an artifact as events, by partition and artifact id, rather than
    /// passed in through an artifact upsert.
    /// </summary>
    Task<KnowledgeApprovalAppendResult> AppendApprovalEventAsync(KnowledgePartition partition, Guid artifactId,
        KnowledgeOrganizationalApproval approval, CancellationToken ct = default);
    Task<KnowledgeArtifact?> GetArtifactAsync(KnowledgePartition partition, Guid artifactId,
        CancellationToken ct = default);
    Task<IReadOnlyList<KnowledgeArtifact>> QueryArtifactsAsync(KnowledgeArtifactQuery query,
        CancellationToken ct = default);
    Task<KnowledgeArtifactPage> QueryArtifactPageAsync(KnowledgeArtifactQuery query,
        CancellationToken ct = default);
    Task<KnowledgeRetrievalResult> RetrieveAsync(KnowledgeRetrievalQuery query,
        CancellationToken ct = default);
    Task<KnowledgeSourceEvidenceRemovalResult> RemoveEvidenceBySourceAsync(KnowledgePartition partition,
        KnowledgeSourceId source, CancellationToken ct = default);
}

/// <summary>
/// Applying a bundle, removing by source, reading ledger status and the three build calls are each
/// scoped to a single partition.
/// </summary>
public interface IKnowledgeContributionStore
{
    Task<KnowledgeContributionApplyResult> ApplyAsync(KnowledgeContributionBundle bundle,
        CancellationToken ct = default);
    Task<KnowledgeContributionRemovalResult> RemoveAsync(KnowledgePartition partition,
        KnowledgeSourceId source, CancellationToken ct = default);
    Task<KnowledgeContributionLedgerStatus> GetLedgerStatusAsync(KnowledgePartition partition,
        CancellationToken ct = default);
    Task BeginBuildAsync(KnowledgePartition partition, CancellationToken ct = default);
    /// <summary>
    /// CompleteBuildAsync reports both how many sources were scanned and how many were eligible,
    /// while FailBuildAsync records only an error category string.
    /// </summary>
    Task CompleteBuildAsync(KnowledgePartition partition, int scannedSourceCount, int eligibleSourceCount,
        CancellationToken ct = default);
    Task FailBuildAsync(KnowledgePartition partition, string errorCategory, CancellationToken ct = default);
}

public interface IFilingFontSource
{
    Task<FilingPdfDocument.Fonts> ReadAsync(string family, CancellationToken ct = default);
}

/// <summary>
/// The numeric values rise from Soft to Hard, so strengths can be compared by their underlying
/// integers.
/// </summary>
public enum CommunicationContextAnchorStrength
{
    Soft = 0,
    Medium = 1,
    Hard = 2
}

/// <summary>
/// Each member is a distinct power of two, so uses combine with bitwise OR; Threat | Reply is 9,
/// and None (0) means no use is allowed.
/// </summary>
[Flags]
public enum CommunicationContextUse
{
    None = 0,
    Threat = 1 << 0,
    Policy = 1 << 1,
    Attention = 1 << 2,
    Reply = 1 << 3,
    ReferenceResolution = 1 << 4
}

public enum CommunicationContextLane
{
    Deterministic = 0,
    Thread = 1,
    ContextFact = 2,
    KnowledgeClaim = 3,
    KnowledgeGraph = 4,
    Semantic = 5,
    GlobalPreference = 6
}

public enum CommunicationContextLifecycle
{
    Current = 0,
    Expired = 1,
    Superseded = 2,
    Contradicted = 3,
    Suppressed = 4
}

/// <summary>
/// Values rise from Unverified (0) to UserConfirmed (3), so a minimum trust can be checked with a
/// numeric comparison.
/// </summary>
public enum CommunicationContextTrust
{
    Unverified = 0,
    SourceBacked = 1,
    Corroborated = 2,
    UserConfirmed = 3
}

/// <summary>Machine-readable rejection reasons for tests, diagnostics and audits.</summary>
public static class CommunicationContextDecisionReasons
{
    /// <summary>
    /// These strings are compared and recorded as they are, so changing a value changes what every
    /// consumer of the reason sees.
    /// </summary>
    public const string Accepted = "accepted";
    public const string WrongPartition = "wrong-partition";
    public const string MissingSource = "missing-source";
    public const string UnsafeText = "unsafe-text";
    public const string Sensitive = "sensitive";
    public const string Expired = "expired";
    public const string Superseded = "superseded";
    public const string Contradicted = "contradicted";
    public const string Suppressed = "suppressed";
    public const string LowTrust = "low-trust";
    public const string LowConfidence = "low-confidence";
    public const string LowSemanticRelevance = "low-semantic-relevance";
    public const string NoAllowedUse = "no-allowed-use";
    public const string NoAnchor = "no-anchor";
    public const string WeakAnchor = "weak-anchor";
    public const string OversizedItem = "oversized-item";
    public const string Duplicate = "duplicate";
    public const string LaneLimit = "lane-limit";
    public const string ItemLimit = "item-limit";
    public const string BudgetExceeded = "budget-exceeded";
}
