namespace SydeTor.Coding.History;

/// <summary>A session that matched, with a preview of the first match and the turn it came from.</summary>
public sealed record HistorySearchResult(HistorySessionDocument Session, string Preview, Guid? TurnId)
{
    /// <summary>Where the first match was found.</summary>
    public HistoryMatchField Field { get; init; }

    /// <summary>How many turns matched.</summary>
    public int MatchingTurns { get; init; }
}
