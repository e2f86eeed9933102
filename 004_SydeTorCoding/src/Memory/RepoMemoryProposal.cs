namespace SydeTor.Coding.Memory;

/// <summary>Where a repository memory proposal stands. <see cref="Proposed"/> and <see cref="Pending"/> name the same open state.</summary>
public enum RepoMemoryProposalStatus
{
    Pending = 0,
    Proposed = Pending,
    Applied = 1,
    Discarded = 2
}

/// <summary>
/// An entry the model proposes for a repository's instruction file. Nothing lands until a person
/// applies it. <see cref="Version"/> is 0 until stored and grows with every status change.
/// </summary>
public sealed record RepoMemoryProposal
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public required string RepositoryRoot { get; init; }

    /// <summary>Repository-relative file the entry is appended to.</summary>
    public required string RelativePath { get; init; }

    /// <summary>What kind of fact the entry records, for example <c>convention</c> or <c>command</c>.</summary>
    public string Kind { get; init; } = "note";

    /// <summary>The text appended when applied.</summary>
    public required string Entry { get; init; }

    public string? Rationale { get; init; }

    /// <summary>The change as unified-diff lines, shown for review.</summary>
    public string Diff { get; init; } = "";

    public RepoMemoryProposalStatus Status { get; init; } = RepoMemoryProposalStatus.Proposed;

    public string? StatusReason { get; init; }

    public long Version { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }
}

/// <summary>Private store of repository memory proposals.</summary>
public interface IRepoMemoryProposalStore
{
    Task<RepoMemoryProposal> AddAsync(RepoMemoryProposal proposal, CancellationToken ct = default);

    Task<RepoMemoryProposal?> GetAsync(Guid id, CancellationToken ct = default);

    /// <summary>Proposals of <paramref name="repositoryRoot"/> (all when null), newest first; closed ones only when asked.</summary>
    Task<IReadOnlyList<RepoMemoryProposal>> ListAsync(string? repositoryRoot, bool includeClosed, CancellationToken ct = default);

    /// <summary>Changes the status when the stored version is <paramref name="expectedVersion"/>; null when it is gone or changed.</summary>
    Task<RepoMemoryProposal?> SetStatusAsync(Guid id, long expectedVersion, RepoMemoryProposalStatus status, string? reason, CancellationToken ct = default);
}
