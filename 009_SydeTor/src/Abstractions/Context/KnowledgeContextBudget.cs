namespace SydeTor.Abstractions.Context;

/// <summary>Fits a finished pack to the ceiling on its rendered (wire) size.</summary>
public static class KnowledgeContextBudget
{
    /// <summary>
    /// Most characters one rendered pack may take on the wire, markup included. The item token
    /// budget is enforced earlier by trimming; this ceiling bounds what is sent.
    /// </summary>
    public const int MaximumWireCharacters = 48_000;

    /// <summary>
    /// Drops items from the end (the lowest-ranked) until the pack, as <paramref name="measure"/>
    /// renders it, fits <see cref="MaximumWireCharacters"/>; sources no kept item cites go with
    /// them and the coverage records a <c>wire-limited</c> gap. The first item is always kept.
    /// </summary>
    public static ContextPack Fit(ContextPack pack, Func<ContextPack, int> measure)
    {
        ArgumentNullException.ThrowIfNull(pack);
        ArgumentNullException.ThrowIfNull(measure);
        if (measure(pack) <= MaximumWireCharacters)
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
                EstimatedTokens = Math.Max(1, items.Sum(static i => i.Text.Length) / 4),
                Coverage = pack.Coverage with { Gaps = [.. pack.Coverage.Gaps.Where(static g => g != "wire-limited"), "wire-limited"] }
            };
            if (measure(fitted) <= MaximumWireCharacters)
                break;
        }
        return fitted;
    }
}
