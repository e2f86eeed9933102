/*
 * Resolves the state of one item at a chosen time from dated assertions, each carrying a value, an
 * authority level and an optional correction target. Resolve narrows the rows step by step: by
 * effective and recorded time, then to the highest authority, then past corrected rows, then
 * toward observed values, then to the latest time window. NormalizeValue maps free-text values
 * onto five canonical states used at every step.
 */
using System.Linq;

namespace SydeTor.Knowledge;

public static class KnowledgeStateResolver
{
    public const int Version = 1;

    public static KnowledgeStateResolution Resolve(
        IEnumerable<KnowledgeStateAssertion> assertions,
        DateTimeOffset effectiveAt,
        DateTimeOffset? knownAt = default
    )
    {
        // Only rows effective by effectiveAt count; when knownAt is given, rows recorded after it
        // are dropped too, so a past view ignores facts learned later.
        var rows = assertions
            .Where(a =>
                a.EffectiveAt <= effectiveAt
                && (knownAt is null || a.RecordedAt <= knownAt)
            )
            .ToArray();
        if (rows.Length == 0)
            return new KnowledgeStateResolution(new HashSet<Guid>(), "unknown");

        var bestAuthority = rows.Max(a => a.Authority);
        rows = [.. rows.Where(a => a.Authority == bestAuthority)];

        // A row is dropped when a same-authority row from a different source names its SourceId in
        // CorrectsSourceId and is effective strictly later.
        var corrected = rows
            .Where(a => !string.IsNullOrWhiteSpace(a.CorrectsSourceId))
            .SelectMany(c =>
                rows.Where(r =>
                    r.Id != c.Id
                    && r.SourceId != c.SourceId
                    && r.SourceId == c.CorrectsSourceId
                    && r.EffectiveAt < c.EffectiveAt
                )
                .Select(r => r.Id)
            )
            .ToHashSet();
        rows = [.. rows.Where(r => !corrected.Contains(r.Id))];

        // Unknown rows are discarded only when at least one row carries a recognised value.
        var observedRows = rows.Where(r => NormalizeValue(r.Value) != "unknown").ToArray();
        if (observedRows.Length != 0)
            rows = observedRows;

        // Once a terminal state exists, rows from its latest effective time onward are kept, so a
        // settled row at t1 plus an open row at t2 keeps both and yields contested.
        var terminal = rows
            .Where(r => NormalizeValue(r.Value) is "settled" or "cancelled")
            .ToArray();
        if (terminal.Length > 0)
        {
            var lastTerminal = terminal.Max(r => r.EffectiveAt);
            rows = [.. rows.Where(r => r.EffectiveAt >= lastTerminal)];
        }
        else
        {
            var latest = rows.Max(r => r.EffectiveAt);
            rows = [.. rows.Where(r => r.EffectiveAt == latest)];
        }

        var values = rows
            .Select(r => NormalizeValue(r.Value))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // A single distinct value is returned as is; two or more, such as settled and open, give
        // contested.
        var value =
            values.Length <= 1 ? values.SingleOrDefault() ?? "unknown" : "contested";
        return new KnowledgeStateResolution(
            rows.Select(r => r.Id).ToHashSet(),
            value
        );
    }

    public static string NormalizeValue(string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "paid" or "settled" or "closed" or "completed" or "resolved" => "settled",
            "cancelled" or "canceled" => "cancelled",
            "open" or "pending" or "unpaid" or "due" => "open",
            "contested" or "disputed" => "contested",
            _ => "unknown",
        };
    }
}
