namespace SydeTor.Abstractions.Context;

/// <summary>
/// What one retrieval lane sees and writes while a pack is built: the request and plan, the
/// evidence merged by earlier phases, and its own item and source lists to append to.
/// </summary>
public sealed class ContextLaneExecutionContext
{
    private readonly Action<string> _reportFailure;
    private readonly Action<int> _reportRound;

    public ContextLaneExecutionContext(
        ContextPackRequest request,
        ContextQueryPlan plan,
        DateTimeOffset now,
        IReadOnlyList<ContextItem> seedItems,
        IReadOnlyList<ContextSource> seedSources,
        List<ContextItem> items,
        List<ContextSource> sources,
        Action<string> reportFailure,
        Action<int> reportRound,
        ContextTermFrequencies? termFrequencies = null)
    {
        Request = request;
        Plan = plan;
        Now = now;
        SeedItems = seedItems;
        SeedSources = seedSources;
        Items = items;
        Sources = sources;
        _reportFailure = reportFailure;
        _reportRound = reportRound;
        TermFrequencies = termFrequencies;
    }

    public ContextPackRequest Request { get; }
    public ContextQueryPlan Plan { get; }
    public DateTimeOffset Now { get; }

    /// <summary>Items merged by earlier phases.</summary>
    public IReadOnlyList<ContextItem> SeedItems { get; }

    /// <summary>Sources merged by earlier phases.</summary>
    public IReadOnlyList<ContextSource> SeedSources { get; }

    /// <summary>This lane's item list: starts with the seed; a lane only appends.</summary>
    public List<ContextItem> Items { get; }

    /// <summary>This lane's source list: starts with the seed; a lane only appends.</summary>
    public List<ContextSource> Sources { get; }

    /// <summary>Corpus term frequencies for the query, when a provider gave them.</summary>
    public ContextTermFrequencies? TermFrequencies { get; }

    /// <summary>Records a failure reason (such as <c>rate-limited</c>) without throwing.</summary>
    public void ReportFailure(string reason) => _reportFailure(reason);

    /// <summary>Records the retrieval round reached; the highest reported round is kept.</summary>
    public void ReportRound(int round) => _reportRound(round);
}
