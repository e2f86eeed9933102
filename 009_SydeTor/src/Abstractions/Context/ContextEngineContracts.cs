namespace SydeTor.Abstractions.Context;

/// <summary>Builds context packs.</summary>
public interface IContextPackEngine
{
    Task<ContextPack> BuildContextPackAsync(ContextPackRequest request, CancellationToken ct = default);
}

/// <summary>One retrieval lane. Lanes run by ascending <see cref="Phase"/>, then <see cref="Order"/>, then name.</summary>
public interface IContextRetrievalLane
{
    string Name { get; }
    int Phase { get; }
    int Order { get; }

    /// <summary>Appends the lane's items and sources to the context's lists.</summary>
    Task CollectAsync(ContextLaneExecutionContext context, CancellationToken ct = default);
}

/// <summary>Cold-path work (caches, indexes) run once before any lane.</summary>
public interface IContextEngineWarmup
{
    Task WarmAsync(ContextPackRequest request, CancellationToken ct = default);
}

/// <summary>Reports how fresh the searched collections are.</summary>
public interface IContextCollectionFreshnessProvider
{
    Task<ContextCollectionFreshnessReport> GetFreshnessAsync(ContextPackRequest request, DateTimeOffset now, CancellationToken ct = default);
}

/// <summary>Audits an assembled pack against its query.</summary>
public interface IContextPackAuditService
{
    ContextPackAuditResult Audit(ContextPackRequest request, ContextPack pack, ContextTermFrequencies? termFrequencies);
}

/// <summary>Repairs a pack whose audit recommends it.</summary>
public interface IContextPackRepairService
{
    Task<ContextPack> RepairAsync(ContextPackRequest request, ContextPack pack, ContextPackAuditResult audit, CancellationToken ct = default);
}

/// <summary>Re-checks a pack's sources against their live state.</summary>
public interface IContextSourceRevalidationService
{
    Task<ContextPack> RevalidateAsync(ContextPack pack, CancellationToken ct = default);
}

/// <summary>Terms that must not drive retrieval or grounding (for example the user's own name).</summary>
public interface IContextTermSuppressionPolicy
{
    bool IsSuppressedTerm(string term);
}

/// <summary>Looks up corpus document frequencies for query terms.</summary>
public interface IContextTermFrequencyProvider
{
    Task<ContextTermFrequencies?> GetTermFrequenciesAsync(ContextPackRequest request, IReadOnlyList<string> terms, CancellationToken ct = default);
}
