using SydeTor.Abstractions.LlmRouting;

namespace SydeTor.Coding.Routing;

/// <summary>Turns candidate lanes into real ones by asking each provider which models it serves.</summary>
public static class CodingCatalogDiscovery
{
    /// <summary>
    /// One lane for each candidate whose name or provider no existing lane holds and whose catalog
    /// lists at least one model: the candidate with its own model when the catalog lists it, else the
    /// catalog's first model. Candidates are probed one after another; a failed probe adds nothing.
    /// </summary>
    public static async Task<IReadOnlyList<CodingLane>> DiscoverAsync(
        IEnumerable<CodingLane> candidates,
        IReadOnlyList<CodingLane> existing,
        Func<CodingLane, CancellationToken, Task<LlmModelCatalog>> probe,
        CancellationToken ct = default)
    {
        var found = new List<CodingLane>();
        foreach (var candidate in candidates)
        {
            if (existing.Concat(found).Any(l =>
                    l.Name.Equals(candidate.Name, StringComparison.OrdinalIgnoreCase)
                    || l.Provider.Equals(candidate.Provider, StringComparison.OrdinalIgnoreCase)))
                continue;
            LlmModelCatalog catalog;
            try
            {
                catalog = await probe(candidate, ct).ConfigureAwait(false);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                continue;
            }
            if (catalog.Models.Count == 0) continue;
            var model = catalog.Models.FirstOrDefault(m => m.Equals(candidate.Model, StringComparison.OrdinalIgnoreCase))
                ?? catalog.Models[0];
            found.Add(candidate with { Model = model });
        }
        return found;
    }
}
