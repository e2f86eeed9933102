namespace SydeTor.Coding.Routing;

/// <summary>What remembered model responses say about one provider and model.</summary>
public sealed record ModelResponseSummary(
    string Provider,
    string Model,
    int Verified,
    int AnsweredUnverified,
    int Declined,
    int AcceptanceFailed,
    int RuntimeFailed,
    DateTime LastObservedUtc)
{
    public int Total => Verified + AnsweredUnverified + Declined + AcceptanceFailed + RuntimeFailed;
}

/// <summary>Rules for model-response memory: which model names can be remembered, and the per-model summary of a scope's history.</summary>
public static class ModelResponseLearning
{
    /// <summary>
    /// True for a concrete model id. Blank names, names with white space and the routing
    /// placeholders "auto" and "default" name no exact model, so nothing is learned about them.
    /// </summary>
    public static bool IsExactModel(string? model)
        => !string.IsNullOrWhiteSpace(model)
            && !model.Any(char.IsWhiteSpace)
            && !string.Equals(model, "auto", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(model, "default", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One line per provider and model, most observed first. A row that a later correction
    /// supersedes is left out, so each request counts once with its latest outcome.
    /// </summary>
    public static IReadOnlyList<ModelResponseSummary> Summarize(IEnumerable<ModelResponseObservation> observations)
    {
        var rows = observations.ToList();
        var superseded = rows.Where(r => r.SupersedesId is not null).Select(r => r.SupersedesId!).ToHashSet(StringComparer.Ordinal);
        return rows
            .Where(r => !superseded.Contains(r.Id))
            .GroupBy(r => (r.Provider, r.Model))
            .Select(g => new ModelResponseSummary(
                g.Key.Provider,
                g.Key.Model,
                g.Count(r => r.Outcome == ModelResponseOutcome.Verified),
                g.Count(r => r.Outcome == ModelResponseOutcome.AnsweredUnverified),
                g.Count(r => r.Outcome is ModelResponseOutcome.Declined or ModelResponseOutcome.PartiallyDeclined),
                g.Count(r => r.Outcome == ModelResponseOutcome.AcceptanceFailed),
                g.Count(r => r.Outcome == ModelResponseOutcome.RuntimeFailed),
                g.Max(r => r.ObservedUtc)))
            .OrderByDescending(s => s.Total)
            .ThenBy(s => s.Provider, StringComparer.OrdinalIgnoreCase)
            .ThenBy(s => s.Model, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
