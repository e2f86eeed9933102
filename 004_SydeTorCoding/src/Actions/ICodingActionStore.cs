namespace SydeTor.Coding.Actions;

/// <summary>Global and project coding actions, their personal placements and project approvals.</summary>
public interface ICodingActionStore
{
    /// <summary>Raised after any change to actions, placements or approvals.</summary>
    event Action? Changed;

    Task<IReadOnlyList<CodingActionResolved>> ListAsync(string? repositoryRoot, CancellationToken ct = default);

    /// <summary>The action with <paramref name="actionId"/>; without a scope a Project action hides a Global one.</summary>
    Task<CodingActionResolved?> GetAsync(string actionId, CodingActionScope? scope, string? repositoryRoot, CancellationToken ct = default);

    /// <summary>Saves a new revision; a given <paramref name="expectedRevision"/> that no longer matches throws.</summary>
    Task<CodingActionResolved> SaveAsync(CodingActionDefinition definition, string? repositoryRoot, long? expectedRevision = null, CancellationToken ct = default);

    Task<bool> DeleteAsync(string actionId, CodingActionScope scope, string? repositoryRoot, CancellationToken ct = default);

    Task<CodingActionResolved> MoveScopeAsync(string actionId, CodingActionScope fromScope, CodingActionScope toScope, string? repositoryRoot, CancellationToken ct = default);

    Task<CodingActionResolved> SetPlacementsAsync(string actionId, CodingActionScope scope, string? repositoryRoot, IReadOnlyList<CodingActionPlacement> placements, bool personalOverrideOnly, bool hidden = false, CancellationToken ct = default);

    Task<IReadOnlyList<long>> ListRevisionsAsync(string actionId, CodingActionScope scope, string? repositoryRoot, CancellationToken ct = default);

    Task<CodingActionResolved> RollbackAsync(string actionId, CodingActionScope scope, string? repositoryRoot, long targetRevision, CancellationToken ct = default);

    Task ApproveProjectActionAsync(string? repositoryRoot, string actionId, string contentSha256, CancellationToken ct = default);

    Task<bool> IsProjectActionApprovedAsync(string? repositoryRoot, string actionId, string contentSha256, CancellationToken ct = default);
}
