namespace SydeTor.Agent.Learning;

/// <summary>Model usage recorded by this host over a period of days.</summary>
/// <param name="InputTokens">Recorded input tokens.</param>
/// <param name="OutputTokens">Recorded output tokens.</param>
/// <param name="Calls">Recorded calls.</param>
/// <param name="FailedCalls">Calls that reported a failure.</param>
/// <param name="RecordedCost">The recorded cost in USD, or null when no call reported one.</param>
/// <param name="CallsWithoutCost">Calls without a recorded price.</param>
/// <param name="AtReadLimit">Whether the read stopped at its call limit, so older calls may be missing.</param>
/// <param name="Days">Tokens per day, oldest first.</param>
/// <param name="Models">Usage per model, most tokens first.</param>
public sealed record AiUsageOverview(
    long InputTokens,
    long OutputTokens,
    int Calls,
    int FailedCalls,
    decimal? RecordedCost,
    int CallsWithoutCost,
    bool AtReadLimit,
    IReadOnlyList<AiUsageDay> Days,
    IReadOnlyList<AiUsageModel> Models)
{
    /// <summary>All recorded tokens.</summary>
    public long Tokens => InputTokens + OutputTokens;
}

/// <summary>Tokens recorded on one day (UTC).</summary>
public sealed record AiUsageDay(DateOnly Date, long Tokens);

/// <summary>Usage recorded for one model.</summary>
public sealed record AiUsageModel(string Provider, string Model, int Calls, long InputTokens, long OutputTokens);
