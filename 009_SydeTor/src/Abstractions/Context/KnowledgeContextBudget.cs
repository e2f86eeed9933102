namespace SydeTor.Abstractions.Context;

/// <summary>Fits a finished pack to its rendered wire size.</summary>
public static class KnowledgeContextBudget
{
    /// <summary>Characters per token for the wire budget.</summary>
    public const int CharactersPerToken = 4;

    /// <summary>
    /// Drops items from the end (the lowest-ranked) until the rendered pack, as measured, fits
    /// <see cref="ContextPolicy.MaxTokens"/> × <see cref="CharactersPerToken"/> characters; sources
    /// no kept item cites go with them. A zero or negative budget fits everything; the first item
    /// is always kept.
    /// </summary>
    public static ContextPack Fit(ContextPack pack, Func<ContextPack, int> measure)
    {
        ArgumentNullException.ThrowIfNull(pack);
        ArgumentNullException.ThrowIfNull(measure);
        var limit = (long)pack.Policy.MaxTokens * CharactersPerToken;
        if (limit <= 0 || measure(pack) <= limit)
            return pack;

        var fitted = pack;
        for (var count = pack.Items.Count - 1; count >= 1; count--)
        {
            var items = pack.Items.Take(count).ToArray();
            var cited = items.SelectMany(static i => i.SourceIds).ToHashSet(StringComparer.Ordinal);
            fitted = pack with
            {
                Items = items,
                Sources = [.. pack.Sources.Where(s => cited.Contains(s.Id))],
                EstimatedTokens = Math.Max(1, items.Sum(static i => i.Text.Length) / CharactersPerToken),
                Coverage = pack.Coverage.Gaps.Contains("budget-limited")
                    ? pack.Coverage
                    : pack.Coverage with { Gaps = [.. pack.Coverage.Gaps, "budget-limited"] }
            };
            if (measure(fitted) <= limit)
                break;
        }
        return fitted;
    }
}
